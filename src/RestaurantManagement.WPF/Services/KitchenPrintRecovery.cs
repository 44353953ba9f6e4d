/*
 * Saves an approved kitchen ticket as a retryable print job and replays it later. QueueAsync
 * copies the notification's items and notes onto the order, then stores JSON snapshots of the
 * order, the settings and the chosen printer names in the job store. RetryAsync runs under a
 * process-wide semaphore. For each pending job it checks that the order still exists and is not
 * cancelled, approves the notification, and prints to each printer not yet recorded as sent,
 * saving progress after each one. It deletes the job once every printer is done, collects one
 * failure message per ticket, and throws them together after the loop.
 */
using RestaurantManagement.Shared.Models;
using System.Text.Json;

namespace RestaurantManagement.WPF.Services;

/// <summary>
/// Keeps an approved kitchen ticket retryable if printing or acknowledgement fails. Its order
/// snapshot is the exact ticket the manager reviewed, never an unchecked offline order.
/// </summary>
public sealed class KitchenPrintRecovery
{
    /// <summary>
    /// Static, so every instance in the process shares one gate and two retries cannot print the
    /// same job at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly IKitchenPrintJobStore _store;
    private readonly Action<OrderModel, SettingModel, string> _print;

    public KitchenPrintRecovery(IKitchenPrintJobStore? store = null, Action<OrderModel, SettingModel, string>? print = null)
    {
        _store = store ?? new LocalKitchenPrintJobStore();
        // When no print action is passed, the default builds a receipt from the order and settings
        // and sends it to the named printer; callers can pass their own action instead.
        _print = print ?? ((order, settings, printer) =>
        {
            var service = new ReceiptService();
            service.Print(service.GenerateReceipt(order, settings, true), printer);
        });
    }

    public Task<List<KitchenPrintJob>> PendingAsync() => _store.PendingAsync();

    public async Task QueueAsync(OrderNotificationModel notification, OrderModel order, SettingModel settings)
    {
        // A notification that is already queued returns early, so its first snapshot is kept and
        // the printer check below is skipped.
        if ((await PendingAsync()).Any(j => j.NotificationId == notification.Id)) return;
        // This changes the caller's order object, so the serialized snapshot carries the
        // notification's items and notes.
        order.OrderItems = notification.Items;
        order.Notes = notification.Notes;
        var printers = KitchenPrinterSettings.GetPrinterNames(settings).ToArray();
        // The check runs before the save, so a job is never stored without printers.
        if (printers.Length == 0) throw new InvalidOperationException("Choose a kitchen printer in Settings before approving and printing.");
        await _store.SaveAsync(new KitchenPrintJob
        {
            NotificationId = notification.Id,
            OrderJson = JsonSerializer.Serialize(order),
            SettingsJson = JsonSerializer.Serialize(settings),
            PrintersJson = JsonSerializer.Serialize(printers)
        });
    }

    public async Task RetryAsync(IDataService data, int? notificationId = null)
    {
        await Gate.WaitAsync();
        try
        {
            var failures = new List<string>();
            // A null notificationId retries every pending job; a value retries only the matching
            // one.
            foreach (var job in (await PendingAsync()).Where(j => !notificationId.HasValue || j.NotificationId == notificationId.Value))
            {
                try
                {
                    var order = JsonSerializer.Deserialize<OrderModel>(job.OrderJson)!;
                    var latest = await data.GetOrderByIdAsync(order.Id);
                    // Both throws reach the per-ticket catch, so the job stays stored for manual
                    // review and the other jobs still run.
                    if (latest == null) throw new InvalidOperationException($"Order #{order.Id} could not be found. Review its saved ticket.");
                    if (latest?.Status == "Cancelled") throw new InvalidOperationException($"Kitchen ticket for cancelled order #{order.Id} needs manual review.");
                    // Approval comes before any printing, so a ticket prints only after the
                    // approval call succeeds.
                    await data.ApproveOrderNotificationAsync(job.NotificationId);
                    var settings = JsonSerializer.Deserialize<SettingModel>(job.SettingsJson)!;
                    var sent = JsonSerializer.Deserialize<List<string>>(job.SentPrintersJson)!;
                    var printers = JsonSerializer.Deserialize<string[]>(job.PrintersJson)!;
                    // Printers already marked as sent are skipped, ignoring case: with printers
                    // [Grill, Bar] and sent [grill], only Bar prints.
                    foreach (var printer in printers.Where(printer => !sent.Contains(printer, StringComparer.OrdinalIgnoreCase)))
                    {
                        _print(order, settings, printer);
                        sent.Add(printer);
                        // Progress is saved after each printer, so if the second printer fails,
                        // the next retry does not print again on the first.
                        job.SentPrintersJson = JsonSerializer.Serialize(sent);
                        await _store.SaveAsync(job);
                    }
                    // The job is removed only after every printer succeeds; any exception above
                    // leaves it pending.
                    await _store.DeleteAsync(job.NotificationId);
                }
                catch (Exception ex)
                {
                    // The ticket is recorded and the loop moves on, so one bad ticket does not
                    // block the rest.
                    failures.Add($"Ticket {job.NotificationId}: {ex.Message}");
                }
            }
            // One line per failed ticket, for example two failures give "Ticket 4: ..." and
            // "Ticket 9: ..." on separate lines.
            if (failures.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
        }
        finally
        {
            Gate.Release();
        }
    }
}

/// <summary>
/// Uses the workstation's existing SQLite store; no background printer service or startup task.
/// </summary>
internal sealed class LocalKitchenPrintJobStore : IKitchenPrintJobStore
{
    private readonly LocalDatabaseService _local = new();
    /// <summary>
    /// Stores jobs through the shared local database wrapper, which opens the current shop's SQLite
    /// file on first use.
    /// </summary>
    public Task<List<KitchenPrintJob>> PendingAsync() => _local.GetItemsAsync<KitchenPrintJob>();
    public Task SaveAsync(KitchenPrintJob job) => _local.UpsertItemAsync(job);
    public Task DeleteAsync(int id) => _local.DeleteItemAsync<KitchenPrintJob>(id);
}
