/*
 * Runs a background loop that uploads offline orders, queued in the local database, to the sales
 * API every 30 seconds. Start launches the loop on the thread pool and Stop cancels it. Each pass
 * posts every unsynced, unblocked order with a stable external ID. A success, or a conflict naming
 * an existing order, marks the order as synced. A duplicate active table order, or JSON that
 * cannot be read, blocks the order. A network failure ends the pass, and any other response leaves
 * the order for the next pass.
 */
using System;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public class OfflineSyncWorker
{
    private readonly ApiService _api;
    private readonly LocalDatabaseService _local;
    private bool _isRunning;
    private CancellationTokenSource? _cts;

    public OfflineSyncWorker()
    {
        _api = new ApiService();
        _local = new LocalDatabaseService();
    }

    public void Start()
    {
        // A second Start while running does nothing, so only one loop uploads at a time.
        if (_isRunning) return;
        _isRunning = true;
        _cts = new CancellationTokenSource();
        // Fire-and-forget: the loop runs until the token is cancelled or _isRunning becomes false.
        Task.Run(() => SyncLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // A later Start creates a fresh token; the old loop ends because its own token stays
        // cancelled.
        _isRunning = false;
    }

    private async Task SyncLoopAsync(CancellationToken ct)
    {
        while (_isRunning && !ct.IsCancellationRequested)
        {
            try
            {
                // Blocked orders are not returned, so they are never posted again.
                var pendingOrders = await _local.GetUnsyncedOrdersAsync();
                
                foreach (var offlineOrder in pendingOrders)
                {
                    try
                    {
                        var order = JsonSerializer.Deserialize<CreateOrderModel>(offlineOrder.OrderJson);
                        // A JSON null gives no order, so the row is skipped on this pass and stays
                        // pending.
                        if (order != null)
                        {
                            // A stable external ID lets a retried upload be recognised as the same order.
                            order.ExternalOrderId = "WPFOFFLINE-" + offlineOrder.LocalId;
                            var response = await _api.HttpClient.PostAsJsonAsync("api/sales/orders", order, ct);
                            if (response.IsSuccessStatusCode)
                            {
                                await _local.MarkOrderAsSyncedAsync(offlineOrder.LocalId);
                                continue;
                            }

                            if (response.StatusCode == HttpStatusCode.Conflict)
                            {
                                var error = await response.Content.ReadFromJsonAsync<ApiErrorModel>(cancellationToken: ct);
                                // A 409 whose error body has a positive Details.Id is treated as
                                // already uploaded; any other 409 falls through to the text check.
                                if (error?.Details?.Id > 0) { await _local.MarkOrderAsSyncedAsync(offlineOrder.LocalId); continue; }
                            }

                            // If the rejection text does not match the check below, the order
                            // stays pending and is posted again on the next pass.
                            var responseText = await response.Content.ReadAsStringAsync(ct);
                            // The server rejected a second active order on the same table; if that
                            // table has another active order, this one is held for review, not
                            // uploaded.
                            if (responseText.Contains("idx_orders_no_duplicate_active_table_order", StringComparison.OrdinalIgnoreCase))
                            {
                                var existing = await _api.HttpClient.GetFromJsonAsync<OrderModel>("api/sales/orders/active/" + order.TableId, ct);
                                // When the table has no active order, the order is not blocked and
                                // will be retried.
                                if (existing?.Id > 0)
                                {
                                    await _local.BlockOrderAsync(offlineOrder.LocalId, $"Table {existing.TableNumber} already has active order #{existing.Id}.");
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (ex is JsonException)
                    {
                        // This also covers a bad JSON error body from the 409 read, so an
                        // unreadable response blocks the order rather than looping on it.
                        await _local.BlockOrderAsync(offlineOrder.LocalId, ex.Message);
                        continue;
                    }
                    catch (HttpRequestException)
                    {
                        // Server is offline or unreachable; wait and try again
                        break; 
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors and try again next loop
            }
            
            // Waits 30 seconds between passes; cancelling during the wait throws, which ends the
            // loop.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
    }
}
