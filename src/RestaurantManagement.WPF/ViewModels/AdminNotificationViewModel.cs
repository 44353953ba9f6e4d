/*
 * Wraps one order notification for display, passing its fields through read-only properties and
 * deriving labels from them; only IsExpanded holds state of its own and raises change
 * notifications.
 */
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.ViewModels;

public class AdminNotificationViewModel : BaseViewModel
{
    private bool _isExpanded;

    public AdminNotificationViewModel(OrderNotificationModel model)
    {
        Model = model;
    }

    public OrderNotificationModel Model { get; }
    public int Id => Model.Id;
    public string? Type => Model.Type;
    public int OrderId => Model.OrderId;
    public int TableNumber => Model.TableNumber;
    public bool IsTakeaway => Model.IsTakeaway;
    /// <summary>
    /// Takeaway orders ignore the table number entirely, so a takeaway that also carries table 4
    /// still shows "Takeaway".
    /// </summary>
    public string DisplayLocation => IsTakeaway ? "Takeaway" : $"Table {TableNumber}";
    public string StaffName => string.IsNullOrWhiteSpace(Model.StaffName) ? "Staff" : Model.StaffName;
    public DateTime CreatedAt => Model.CreatedAt.ToLocalTime();
    public decimal TotalAmount => Model.TotalAmount;
    public string? Notes => Model.Notes;
    public IReadOnlyList<OrderItemModel> Items => Model.Items;
    /// <summary>
    /// Counts units, not lines: two items with quantities 2 and 3 give 5.
    /// </summary>
    public int ItemCount => Model.Items.Sum(item => item.Quantity);
    public bool IsCheckout => Type == "Checkout";
    /// <summary>
    /// Matching is exact and case-sensitive; any Type other than "Checkout" or "Correction",
    /// including null, falls through to "New order".
    /// </summary>
    public string Title => IsCheckout
        ? "Checkout approval"
        : Type == "Correction"
            ? "Kitchen correction"
            : "New order";
    public string PrintActionText => IsCheckout ? "Approve & Print Invoice" : "Approve & Print Kitchen";

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }
}
