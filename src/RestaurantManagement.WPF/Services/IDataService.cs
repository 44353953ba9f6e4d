/*
 * Declares the asynchronous data operations the WPF client relies on, grouped by area: dashboard,
 * categories, counters, menu items, tables and floors, orders with their items and expenses,
 * reservations, inventory, reports, shop expenses, settings and staff. Single-record calls return
 * nullable models, lookups return lists, and deletes return a bare Task. GetOrdersForDateAsync is
 * the only member with a body.
 */
using System.Net.Http.Json;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public interface IDataService
{
    /// <summary>
    /// Read-only through this interface, so callers can read the base address but not change it.
    /// </summary>
    string ApiBaseUrl { get; }
    Task<DashboardModel?> GetDashboardAsync();

    // Categories
    Task<List<CategoryModel>> GetCategoriesAsync();
    Task<CategoryModel?> CreateCategoryAsync(CreateCategoryModel model);
    Task<CategoryModel?> UpdateCategoryAsync(int id, CreateCategoryModel model);
    Task DeleteCategoryAsync(int id);

    // Counters
    Task<List<CounterModel>> GetCountersAsync();
    Task<CounterModel?> CreateCounterAsync(string name);

    // Menu Items
    Task<List<MenuItemModel>> GetMenuItemsAsync();
    Task<List<MenuItemModel>> GetMenuItemsByCategoryAsync(int categoryId);
    Task<MenuItemModel?> CreateMenuItemAsync(CreateMenuItemModel model);
    Task<MenuItemModel?> UpdateMenuItemAsync(int id, CreateMenuItemModel model);
    Task DeleteMenuItemAsync(int id);

    // Tables
    Task<List<TableModel>> GetTablesAsync();
    Task<TableModel?> CreateTableAsync(CreateTableModel model);
    /// <summary>
    /// This and UpdateTableAsync both take an UpdateTableModel, and the interface does not say
    /// which fields each one applies.
    /// </summary>
    Task<TableModel?> UpdateTableStatusAsync(int id, UpdateTableModel model);
    Task DeleteTableAsync(int id);
    Task<TableModel?> UpdateTableAsync(int id, UpdateTableModel model);
    Task<FloorModel?> UpdateFloorAsync(int id, FloorModel model);
    Task<TableModel?> ReleasePaidTableAsync(int id);

    // Orders
    Task<List<OrderModel>> GetOrdersAsync();
    Task<OrderModel?> GetOrderByIdAsync(int id);
    Task<List<OrderModel>> GetActiveOrdersAsync();
    Task<List<OrderModel>> GetOrdersByTableAsync(int tableId);
    Task<OrderModel?> CreateOrderAsync(CreateOrderModel order);
    Task<OrderModel?> UpdateOrderStatusAsync(int id, UpdateOrderStatusModel model);
    Task<OrderModel?> CheckoutOrderAsync(int id, CheckoutOrderModel model);
    Task<OrderModel?> ChangeOrderTableAsync(int id, ChangeOrderTableModel model);
    /// <summary>
    /// The item and expense calls on an order return the whole OrderModel, not the item or expense
    /// alone, so callers can refresh totals from a single result.
    /// </summary>
    Task<OrderModel?> AddOrderItemAsync(int orderId, CreateOrderItemModel model);
    Task<OrderModel?> UpdateOrderItemAsync(int orderId, int itemId, UpdateOrderItemModel model);
    Task<OrderModel?> DeleteOrderItemAsync(int orderId, int itemId);
    Task<OrderModel?> AddOrderExpenseAsync(int orderId, CreateOrderExpenseModel model);
    Task<OrderModel?> DeleteOrderExpenseAsync(int orderId, int expenseId);
    Task DeleteOrderAsync(int id);
    Task<List<OrderNotificationModel>> GetOrderNotificationsAsync();
    Task ApproveOrderNotificationAsync(int id);
    Task<string?> UploadImageAsync(string filePath);
    /// <summary>
    /// The default body ignores the date and returns every order, so an implementation that does
    /// not override it gives unfiltered results.
    /// </summary>
    Task<List<OrderModel>> GetOrdersForDateAsync(DateTime? date) => GetOrdersAsync();

    // Reservations
    Task<List<ReservationModel>> GetReservationsAsync();
    Task<ReservationModel?> CreateReservationAsync(CreateReservationModel model);
    /// <summary>
    /// The status is passed as a raw string, and nothing here limits which values are accepted.
    /// </summary>
    Task<ReservationModel?> UpdateReservationStatusAsync(int id, string status);
    Task DeleteReservationAsync(int id);

    // Inventory
    Task<List<InventoryItemModel>> GetInventoryAsync();
    /// <summary>
    /// Creation reuses UpdateInventoryModel, so create and update share one payload shape.
    /// </summary>
    Task<InventoryItemModel?> CreateInventoryItemAsync(UpdateInventoryModel model);
    Task<InventoryItemModel?> UpdateInventoryItemAsync(int id, UpdateInventoryModel model);
    /// <summary>
    /// Takes one decimal rather than a full model, so only stock changes through this call.
    /// </summary>
    Task<InventoryItemModel?> AdjustStockAsync(int id, decimal adjustment);
    Task DeleteInventoryItemAsync(int id);

    // Floors & Tables
    Task<List<FloorModel>> GetFloorsAsync();
    Task<FloorModel?> CreateFloorAsync(FloorModel model);
    Task DeleteFloorAsync(int id);

    // Reports
    Task<decimal> GetDailySalesAsync();
    /// <summary>
    /// Optional defaults declared on an interface are fixed at the call site: a caller using
    /// IDataService gets 7 days, 5 items or 30 days, whatever defaults an implementation declares.
    /// </summary>
    Task<List<DailySalesModel>> GetSalesSummaryAsync(int days = 7);
    Task<List<TopItemModel>> GetTopItemsAsync(int limit = 5);
    Task<List<DailyMenuTotalModel>> GetDailyMenuTotalsAsync();
    Task<List<WaiterKpiModel>> GetWaiterKpisAsync(int days = 30);
    Task<decimal> GetDailyExpensesAsync();
    Task<decimal> GetDailyInventoryCostAsync();
    Task<decimal> GetDailyProfitAsync();

    // Shop Expenses
    Task<List<ShopExpenseModel>> GetShopExpensesAsync(DateTime? from = null, DateTime? to = null);
    Task<ShopExpenseModel?> CreateShopExpenseAsync(CreateShopExpenseModel model);
    Task<ShopExpenseModel?> UpdateShopExpenseAsync(int id, CreateShopExpenseModel model);
    Task DeleteShopExpenseAsync(int id);

    // Settings
    Task<SettingModel?> GetSettingsAsync();
    Task UpdateSettingsAsync(SettingModel settings);
    Task SetAutoApproveAsync(bool enabled);

    // Staff
    Task<List<StaffModel>> GetStaffAsync();
    Task<StaffModel?> CreateStaffAsync(StaffModel model);
    Task<StaffModel?> UpdateStaffAsync(int id, StaffModel model);
    Task DeleteStaffAsync(int id);
    /// <summary>
    /// Takes the staff id and PIN separately and returns a nullable StaffModel.
    /// </summary>
    Task<StaffModel?> LoginAsync(int staffId, string pinCode);
}
