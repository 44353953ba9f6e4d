/*
 * Serves the app's data calls by going to the API first and keeping a local database in step for
 * categories, menu items, tables, floors, settings and staff. Reads of categories, menu items,
 * tables, floors and settings replace the whole cached set on success and fall back to the cached
 * copy when IsConnectionFailure says the server could not be reached; other errors reach the
 * caller. Writes call the API first and mirror the returned entity, or the deletion, locally only
 * after that call succeeds. Orders, reservations, inventory, expenses and reports pass straight
 * through, except that a dine-in order created without a connection is saved locally as an offline
 * order.
 */
using System.Net.Http;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public class HybridDataService : IDataService
{
    private readonly ApiService _api;
    private readonly LocalDatabaseService _local;
    private readonly ImageCacheService _imageCache;

    public HybridDataService()
    {
        _api = new ApiService();
        _local = new LocalDatabaseService();
        _imageCache = new ImageCacheService();
    }

    public string ApiBaseUrl => _api.BaseAddress;

    public async Task<DashboardModel?> GetDashboardAsync()
    {
        return await _api.GetDashboardAsync();
    }

    public async Task<List<CategoryModel>> GetCategoriesAsync()
    {
        try
        {
            var items = await _api.GetCategoriesAsync();
            // A null reply returns an empty list without touching the cache, while any non-null
            // list, even an empty one, replaces every cached category.
            if (items != null) await _local.ReplaceAllAsync(items);
            return items ?? new();
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            // Only connection failures land here; a reply carrying an error status propagates.
            // With the network down, this returns the categories written by the last successful
            // read, write or sync.
            return await _local.GetItemsAsync<CategoryModel>();
        }
    }

    public async Task<CategoryModel?> CreateCategoryAsync(CreateCategoryModel model)
    {
        // The server's returned copy, not the submitted model, is what gets cached, so any fields
        // the server fills in are stored too.
        var result = await _api.CreateCategoryAsync(model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<CategoryModel?> UpdateCategoryAsync(int id, CreateCategoryModel model)
    {
        var result = await _api.UpdateCategoryAsync(id, model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task DeleteCategoryAsync(int id)
    {
        // Local removal runs only if the API call returns without throwing, so a failed delete
        // leaves the cached row in place; the same holds for every delete below.
        await _api.DeleteCategoryAsync(id);
        await _local.DeleteItemAsync<CategoryModel>(id);
    }

    /// <summary>
    /// Counters are not cached and have no offline fallback.
    /// </summary>
    public Task<List<CounterModel>> GetCountersAsync() => _api.GetCountersAsync();
    public Task<CounterModel?> CreateCounterAsync(string name) => _api.CreateCounterAsync(name);

    public async Task<List<MenuItemModel>> GetMenuItemsAsync()
    {
        try
        {
            var items = await _api.GetMenuItemsAsync();
            if (items != null) await _local.ReplaceAllAsync(items);
            return items ?? new();
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            var local = await _local.GetItemsAsync<MenuItemModel>();
            // Each item served from the cache is flagged with IsCached, which the API path here
            // never sets.
            local.ForEach(m => m.IsCached = true);
            return local;
        }
    }

    public async Task<List<MenuItemModel>> GetMenuItemsByCategoryAsync(int categoryId)
    {
        // Filters after a full fetch, so it shares the refresh and fallback above; for example,
        // categoryId 3 keeps only items whose CategoryId is 3, whether they came from the API or
        // the cache.
        var items = await GetMenuItemsAsync();
        return items.Where(i => i.CategoryId == categoryId).ToList();
    }

    public async Task<MenuItemModel?> CreateMenuItemAsync(CreateMenuItemModel model)
    {
        var result = await _api.CreateMenuItemAsync(model);
        if (result != null) 
        {
            // The image is fetched into the image cache before the item is upserted, using the URL
            // the server sent back rather than one from the submitted model.
            await _imageCache.DownloadImageAsync(result.ImageUrl);
            await _local.UpsertItemAsync(result);
        }
        return result;
    }

    public async Task<MenuItemModel?> UpdateMenuItemAsync(int id, CreateMenuItemModel model)
    {
        var result = await _api.UpdateMenuItemAsync(id, model);
        if (result != null) 
        {
            await _imageCache.DownloadImageAsync(result.ImageUrl);
            await _local.UpsertItemAsync(result);
        }
        return result;
    }

    public async Task DeleteMenuItemAsync(int id)
    {
        await _api.DeleteMenuItemAsync(id);
        await _local.DeleteItemAsync<MenuItemModel>(id);
    }

    public async Task<List<TableModel>> GetTablesAsync()
    {
        try
        {
            var items = await _api.GetTablesAsync();
            if (items != null) await _local.ReplaceAllAsync(items);
            return items ?? new();
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            return await _local.GetItemsAsync<TableModel>();
        }
    }

    public async Task<TableModel?> CreateTableAsync(CreateTableModel model)
    {
        var result = await _api.CreateTableAsync(model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<TableModel?> UpdateTableStatusAsync(int id, UpdateTableModel model)
    {
        var result = await _api.UpdateTableStatusAsync(id, model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<TableModel?> ReleasePaidTableAsync(int id)
    {
        // Freeing a paid table goes through the server, and the cache takes the table state it
        // returns.
        var result = await _api.ReleasePaidTableAsync(id);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<TableModel?> UpdateTableAsync(int id, UpdateTableModel model)
    {
        var result = await _api.UpdateTableAsync(id, model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<FloorModel?> UpdateFloorAsync(int id, FloorModel model)
    {
        var result = await _api.UpdateFloorAsync(id, model);
        // A floor updated here lands in the same cache that GetFloorsAsync reads when offline.
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task DeleteTableAsync(int id)
    {
        await _api.DeleteTableAsync(id);
        await _local.DeleteItemAsync<TableModel>(id);
    }

    public async Task<List<OrderModel>> GetOrdersAsync()
    {
        // Orders are never cached: every order read and change from here on goes to the API, and
        // failures surface to the caller.
        return await _api.GetOrdersAsync();
    }

    public Task<List<OrderModel>> GetOrdersForDateAsync(DateTime? date) => _api.GetOrdersForDateAsync(date);

    public async Task<List<OrderModel>> GetActiveOrdersAsync()
    {
        return await _api.GetActiveOrdersAsync();
    }

    public async Task<List<OrderModel>> GetOrdersByTableAsync(int tableId)
    {
        return await _api.GetOrdersByTableAsync(tableId);
    }


    public async Task<OrderModel?> CreateOrderAsync(CreateOrderModel order)
    {
        try
        {
            // Any failure other than the two cases below propagates.
            return await _api.CreateOrderAsync(order);
        }
        catch (HttpRequestException ex) when (!ex.StatusCode.HasValue && !order.PayFirst && !order.IsTakeaway)
        {
            // Reached only when no HTTP response arrived and the order is neither pay-first nor
            // takeaway; those two kinds still throw when offline. For example, a dine-in order for
            // table 4 during an outage is saved, and the caller gets a placeholder whose only
            // fields set here are Status "Offline" and TableId 4.
            await _local.SaveOfflineOrderAsync(order);
            return new OrderModel { Status = "Offline", TableId = order.TableId };
        }
        catch (TaskCanceledException) when (!order.PayFirst && !order.IsTakeaway)
        {
            // A timeout or cancellation is treated the same way, with the same pay-first and
            // takeaway exclusion.
            await _local.SaveOfflineOrderAsync(order);
            return new OrderModel { Status = "Offline", TableId = order.TableId };
        }
    }

    public async Task<OrderModel?> UpdateOrderStatusAsync(int id, UpdateOrderStatusModel model)
    {
        return await _api.UpdateOrderStatusAsync(id, model);
    }

    public Task<OrderModel?> GetOrderByIdAsync(int id) => _api.GetOrderByIdAsync(id);

    public Task<OrderModel?> CheckoutOrderAsync(int id, CheckoutOrderModel model) => _api.CheckoutOrderAsync(id, model);

    public async Task<OrderModel?> ChangeOrderTableAsync(int id, ChangeOrderTableModel model)
    {
        return await _api.ChangeOrderTableAsync(id, model);
    }
    
    public async Task<OrderModel?> AddOrderItemAsync(int orderId, CreateOrderItemModel model)
    {
        return await _api.AddOrderItemAsync(orderId, model);
    }

    public async Task<OrderModel?> UpdateOrderItemAsync(int orderId, int itemId, UpdateOrderItemModel model)
    {
        return await _api.UpdateOrderItemAsync(orderId, itemId, model);
    }

    public async Task<OrderModel?> DeleteOrderItemAsync(int orderId, int itemId)
    {
        return await _api.DeleteOrderItemAsync(orderId, itemId);
    }

    public async Task<OrderModel?> AddOrderExpenseAsync(int orderId, CreateOrderExpenseModel model)
    {
        return await _api.AddOrderExpenseAsync(orderId, model);
    }

    public async Task<OrderModel?> DeleteOrderExpenseAsync(int orderId, int expenseId)
    {
        return await _api.DeleteOrderExpenseAsync(orderId, expenseId);
    }

    public async Task DeleteOrderAsync(int id)
    {
        await _api.DeleteOrderAsync(id);
    }

    public async Task<List<OrderNotificationModel>> GetOrderNotificationsAsync()
    {
        return await _api.GetOrderNotificationsAsync();
    }

    public async Task ApproveOrderNotificationAsync(int id)
    {
        await _api.ApproveOrderNotificationAsync(id);
    }

    public async Task<string?> UploadImageAsync(string filePath)
    {
        // The prepared upload is disposed only when the method returns, after both the upload and
        // the cache copy below have used its Path.
        using var prepared = ImageUploadOptimizer.Prepare(filePath);
        var imageUrl = await _api.UploadImageAsync(prepared.Path);
        // A blank URL skips caching but is still returned as is.
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            await _imageCache.CacheLocalImageAsync(imageUrl, prepared.Path);
        }

        return imageUrl;
    }

    public async Task<List<ReservationModel>> GetReservationsAsync()
    {
        return await _api.GetReservationsAsync();
    }

    public async Task<ReservationModel?> CreateReservationAsync(CreateReservationModel model)
    {
        return await _api.CreateReservationAsync(model);
    }

    public async Task<ReservationModel?> UpdateReservationStatusAsync(int id, string status)
    {
        return await _api.UpdateReservationStatusAsync(id, status);
    }

    public async Task DeleteReservationAsync(int id)
    {
        await _api.DeleteReservationAsync(id);
    }

    public async Task<List<InventoryItemModel>> GetInventoryAsync()
    {
        // Inventory, reservations, expenses and the report figures go straight to the API with no
        // cache and no fallback.
        return await _api.GetInventoryAsync();
    }

    public async Task<InventoryItemModel?> CreateInventoryItemAsync(UpdateInventoryModel model)
    {
        return await _api.CreateInventoryItemAsync(model);
    }

    public async Task<InventoryItemModel?> UpdateInventoryItemAsync(int id, UpdateInventoryModel model)
    {
        return await _api.UpdateInventoryItemAsync(id, model);
    }

    public async Task<InventoryItemModel?> AdjustStockAsync(int id, decimal adjustment)
    {
        return await _api.AdjustStockAsync(id, adjustment);
    }

    public async Task DeleteInventoryItemAsync(int id)
    {
        await _api.DeleteInventoryItemAsync(id);
    }
    public async Task<List<FloorModel>> GetFloorsAsync()
    {
        try
        {
            var items = await _api.GetFloorsAsync();
            if (items != null) await _local.ReplaceAllAsync(items);
            return items ?? new();
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            return await _local.GetItemsAsync<FloorModel>();
        }
    }
    public async Task<FloorModel?> CreateFloorAsync(FloorModel model)
    {
        var result = await _api.CreateFloorAsync(model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task DeleteFloorAsync(int id)
    {
        await _api.DeleteFloorAsync(id);
        await _local.DeleteItemAsync<FloorModel>(id);
    }

    public Task<decimal> GetDailySalesAsync() => _api.GetDailySalesAsync();

    public Task<List<DailySalesModel>> GetSalesSummaryAsync(int days = 7) => _api.GetSalesSummaryAsync(days);

    public Task<List<TopItemModel>> GetTopItemsAsync(int limit = 5) => _api.GetTopItemsAsync(limit);

    public async Task<List<DailyMenuTotalModel>> GetDailyMenuTotalsAsync() => await _api.GetDailyMenuTotalsAsync();

    public Task<List<WaiterKpiModel>> GetWaiterKpisAsync(int days = 30) => _api.GetWaiterKpisAsync(days);

    public Task<decimal> GetDailyExpensesAsync() => _api.GetDailyExpensesAsync();

    public Task<decimal> GetDailyInventoryCostAsync() => _api.GetDailyInventoryCostAsync();

    public Task<decimal> GetDailyProfitAsync() => _api.GetDailyProfitAsync();

    public async Task<List<ShopExpenseModel>> GetShopExpensesAsync(DateTime? from = null, DateTime? to = null)
    {
        return await _api.GetShopExpensesAsync(from, to);
    }

    public async Task<ShopExpenseModel?> CreateShopExpenseAsync(CreateShopExpenseModel model)
    {
        return await _api.CreateShopExpenseAsync(model);
    }

    public async Task<ShopExpenseModel?> UpdateShopExpenseAsync(int id, CreateShopExpenseModel model)
    {
        return await _api.UpdateShopExpenseAsync(id, model);
    }

    public async Task DeleteShopExpenseAsync(int id)
    {
        await _api.DeleteShopExpenseAsync(id);
    }

    public Task SetAutoApproveAsync(bool enabled) => _api.SetAutoApproveAsync(enabled);

    // --- Settings & Staff ---
    public async Task<SettingModel?> GetSettingsAsync()
    {
        try
        {
            // Settings are kept as a one-row set, so ReplaceAllAsync with a single-element array
            // overwrites any earlier settings; a null reply leaves the cache alone.
            var settings = await _api.GetSettingsAsync();
            if (settings != null) await _local.ReplaceAllAsync(new[] { settings });
            return settings;
        }
        catch (Exception ex) when (IsConnectionFailure(ex))
        {
            var local = await _local.GetItemsAsync<SettingModel>();
            // Returns null when no settings were ever cached.
            return local.FirstOrDefault();
        }
    }

    public async Task UpdateSettingsAsync(SettingModel settings)
    {
        // The cache stores the object the caller passed, not a server reply, and only after the
        // API call completes without throwing.
        await _api.UpdateSettingsAsync(settings);
        await _local.ReplaceAllAsync(new[] { settings });
    }

    public async Task<List<StaffModel>> GetStaffAsync()
    {
        // Staff reads have no fallback: any exception reaches the caller, and the returned list
        // replaces the cached staff as is.
        var items = await _api.GetStaffAsync();
        await _local.ReplaceAllAsync(items);
        return items;
    }

    public async Task<StaffModel?> CreateStaffAsync(StaffModel model)
    {
        var result = await _api.CreateStaffAsync(model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task<StaffModel?> UpdateStaffAsync(int id, StaffModel model)
    {
        var result = await _api.UpdateStaffAsync(id, model);
        if (result != null) await _local.UpsertItemAsync(result);
        return result;
    }

    public async Task DeleteStaffAsync(int id)
    {
        await _api.DeleteStaffAsync(id);
        await _local.DeleteItemAsync<StaffModel>(id);
    }

    /// <summary>
    /// Login always needs the server; no cached staff are consulted.
    /// </summary>
    public Task<StaffModel?> LoginAsync(int staffId, string pinCode) => _api.LoginAsync(staffId, pinCode);


    /// <summary>
    /// An HttpRequestException with no StatusCode, as from a refused connection or a DNS failure,
    /// counts as a connection failure. One carrying a StatusCode such as 500 does not, and any
    /// TaskCanceledException counts whatever its cause.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex)
    {
        // We only fall back to local data when the request could not reach the server.
        return ex is TaskCanceledException ||
               (ex is HttpRequestException rex && rex.StatusCode == null);
    }
}
