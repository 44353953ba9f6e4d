/*
 * Wraps a per-shop SQLite file through an async sqlite-net connection. Every public method first
 * awaits InitAsync, which opens the file for the session's current shop and creates the tables; it
 * reopens when the shop changes. The generic methods read, upsert, replace and delete rows of any
 * table type. The offline-order methods keep a queue of CreateOrderModel JSON rows with IsSynced
 * and IsBlocked flags, which the sync worker reads and updates.
 */
using SQLite;
using RestaurantManagement.Shared.Models;
using System.Text.Json;
using System.IO;

namespace RestaurantManagement.WPF.Services;

public class LocalDatabaseService
{
    private SQLiteAsyncConnection? _database;
    private string? _lastShopId;

    // Shop-scoped so data from a different location/login can never be read or synced from this
    // store.
    private string DbPath
    {
        get
        {
            // With no current shop, the file name uses "default". For example, shop "A12" gives
            // restaurant_A12_local.db in the application's base directory.
            var shop = SessionService.Instance.CurrentShopId ?? "default";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant_" + shop + "_local.db");
        }
    }

    /// <summary>
    /// Serializes initialization, so concurrent first calls do not each open a connection and
    /// create tables.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    private async Task InitAsync()
    {
        await _initGate.WaitAsync();
        try
        {
            var shop = SessionService.Instance.CurrentShopId;
            // The open connection is reused only while the shop ID matches the one it was opened
            // for; after a shop change, a new file is opened.
            if (_database is not null && _lastShopId == shop) return;
            // FullMutex serializes use of the connection across threads; Create makes the file if
            // it is absent.
            _database = new SQLiteAsyncConnection(DbPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
            _lastShopId = shop;
            // CreateTableAsync creates each table only if it is absent, so running this on every
            // reopen is harmless.
            await _database.CreateTableAsync<CategoryModel>();
            await _database.CreateTableAsync<MenuItemModel>();
            await _database.CreateTableAsync<TableModel>();
            await _database.CreateTableAsync<FloorModel>();
            await _database.CreateTableAsync<SettingModel>();
            await _database.CreateTableAsync<StaffModel>();
            await _database.CreateTableAsync<OfflineOrderModel>();
            await _database.CreateTableAsync<KitchenPrintJob>();
        }
        catch
        {
            // Clearing the state makes the next call retry the whole initialization instead of
            // using a half-prepared connection.
            _database = null;
            _lastShopId = null;
            throw;
        }
        finally
        {
            _initGate.Release();
        }
    }

    public void ResetConnection()
    {
        // The next call to any method reopens the database through InitAsync.
        _database = null;
        _lastShopId = null;
    }
    
    // Generic Methods
    public async Task<List<T>> GetItemsAsync<T>() where T : new()
    {
        await InitAsync();
        return await _database!.Table<T>().ToListAsync();
    }

    public async Task UpsertItemsAsync<T>(IEnumerable<T> items) where T : new()
    {
        await InitAsync();
        foreach (var item in items)
        {
            // Each item is written in its own statement, so a failure partway leaves the earlier
            // items saved.
            await _database!.InsertOrReplaceAsync(item);
        }
    }

    public async Task ReplaceAllAsync<T>(IEnumerable<T> items) where T : new()
    {
        await InitAsync();
        // Delete and insert share one transaction, so a failed insert rolls back the delete; an
        // empty list simply empties the table.
        await _database!.RunInTransactionAsync(tran =>
        {
            tran.DeleteAll<T>();
            tran.InsertAll(items);
        });
    }
    
    public async Task UpsertItemAsync<T>(T item) where T : new()
    {
        await InitAsync();
        await _database!.InsertOrReplaceAsync(item);
    }

    public async Task DeleteItemAsync<T>(object primaryKey) where T : new()
    {
        await InitAsync();
        await _database!.DeleteAsync<T>(primaryKey);
    }

    // Offline Order Specifics
    public async Task SaveOfflineOrderAsync(CreateOrderModel order)
    {
        await InitAsync();
        var json = JsonSerializer.Serialize(order);
        var offlineOrder = new OfflineOrderModel
        {
            // Record which signed-in staff member queued the ticket.
            StaffId = SessionService.Instance.CurrentUser?.Id ?? 0,
            OrderJson = json,
            CreatedAt = DateTime.Now,
            IsSynced = false
        };
        await _database!.InsertAsync(offlineOrder);
    }

    public async Task<List<OfflineOrderModel>> GetUnsyncedOrdersAsync()
    {
        await InitAsync();
        // Blocked rows are left out, so the sync worker skips them until the flag is cleared.
        return await _database!.Table<OfflineOrderModel>()
                         .Where(o => !o.IsSynced && !o.IsBlocked)
                         .ToListAsync();
    }

    public async Task BlockOrderAsync(int localId, string error)
    {
        await InitAsync();
        // sqlite-net's GetAsync throws when no row has this key.
        var order = await _database!.GetAsync<OfflineOrderModel>(localId);
        order.IsBlocked = true;
        order.LastError = error;
        await _database!.UpdateAsync(order);
    }

    public async Task<string> GetPendingOrderSummaryAsync()
    {
        await InitAsync();
        // Blocked rows count as pending here, but only the first blocked row is described.
        var orders = await _database!.Table<OfflineOrderModel>().Where(o => !o.IsSynced).ToListAsync();
        if (orders.Count == 0) return string.Empty;
        var blocked = orders.FirstOrDefault(o => o.IsBlocked);
        // Example: three unsynced rows, one of them blocked, give "3 offline order(s) await
        // synchronization." followed by that row's save time and last error.
        return $"{orders.Count} offline order(s) await synchronization." + (blocked == null ? "" : $" Order saved {blocked.CreatedAt:g} needs review: {blocked.LastError}");
    }

    public async Task MarkOrderAsSyncedAsync(int localId)
    {
        await InitAsync();
        var order = await _database!.GetAsync<OfflineOrderModel>(localId);
        if (order != null)
        {
            order.IsSynced = true;
            await _database!.UpdateAsync(order);
        }
    }
}
