using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

/// <summary>Persistent queue for kitchen print work when the desired printer is offline.</summary>
public interface IKitchenPrintJobStore
{
    /// <summary>
    /// Returns jobs still waiting for their printer.
    /// </summary>
    Task<List<KitchenPrintJob>> PendingAsync();
    Task SaveAsync(KitchenPrintJob job);
    /// <summary>
    /// Jobs are removed by notification id, not by a job id.
    /// </summary>
    Task DeleteAsync(int notificationId);
}
