/*
 * Wraps the restaurant REST API for the WPF client. The constructor builds one HttpClient over a
 * handler chain fed with the current shop id and access token, and nearly every method sends one
 * request through it and maps the JSON reply to a shared model type. List reads turn a JSON null
 * body into an empty list. Writes check the status either with the plain EnsureSuccessStatusCode
 * or with EnsureSuccessWithMessageAsync, which raises the server's own error text.
 * CreateOrderAsync keeps a static table of request ids so that a resent identical order reuses its
 * id until one attempt succeeds. LoginAsync stores the access token that the chain's token lambda
 * reads on later calls.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.Shared.Services;

namespace RestaurantManagement.WPF.Services;

public class ApiService
{
    /// <summary>
    /// Built once per instance, so its handler chain, base address and timeout stay fixed for the
    /// instance's lifetime.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Writes properties in camelCase and reads them case-insensitively, so both "tableId" and
    /// "TableId" in a reply bind to TableId.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Maps an order's content key to the request id sent for it. The field is static, so all
    /// ApiService instances share the same pending ids.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> PendingSubmissions = new();

    public ApiService()
    {
        // Created first so it can sit inside the tenant handler and still receive its own inner
        // handler afterwards.
        var sessionRenewalHandler = new SessionRenewalHandler();
        // The two lambdas read SessionService.Instance each time they run, so a shop switch or a
        // new token after login shows up without rebuilding the client.
        var handler = new TenantHeaderHandler(
            () => SessionService.Instance.CurrentShopId,
            () => SessionService.Instance.AccessToken)
        {
            InnerHandler = sessionRenewalHandler
        };
        // The chain must end in a real transport before the first request; a delegating handler
        // with no inner handler cannot send.
        sessionRenewalHandler.InnerHandler = new HttpClientHandler();

        // A request that takes longer than 20 seconds is cancelled and surfaces as a
        // TaskCanceledException rather than an HttpRequestException.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(GetBaseAddress()),
            Timeout = TimeSpan.FromSeconds(20)
        };

        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// The client with the shop and session handlers, for callers that post raw requests.
    /// </summary>
    public HttpClient HttpClient => _httpClient;

    /// <summary>
    /// The trailing slash is trimmed so the value joins cleanly into other strings. A fixed
    /// fallback is used if the client has no base address. The value also forms part of the order
    /// submission key.
    /// </summary>
    public string BaseAddress => _httpClient.BaseAddress?.ToString().TrimEnd('/') ?? "https://restaurant-api.example";

    public async Task<DashboardModel?> GetDashboardAsync()
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status and returns null
        // when the body is the JSON literal null.
        return await _httpClient.GetFromJsonAsync<DashboardModel>("api/orders/dashboard", _jsonOptions);
    }

    public async Task<List<CategoryModel>> GetCategoriesAsync()
    {
        // A body of null yields an empty list, so callers can enumerate the result without a null
        // check.
        return await _httpClient.GetFromJsonAsync<List<CategoryModel>>("api/categories", _jsonOptions) ?? new List<CategoryModel>();
    }

    public async Task<CategoryModel?> CreateCategoryAsync(CreateCategoryModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/categories", model, _jsonOptions);
        // The thrown exception carries only the status, not the server's error text.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CategoryModel>(_jsonOptions);
    }

    public async Task<CategoryModel?> UpdateCategoryAsync(int id, CreateCategoryModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/categories/{id}", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CategoryModel>(_jsonOptions);
    }

    public async Task DeleteCategoryAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/categories/{id}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<CounterModel>> GetCountersAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<CounterModel>>("api/counters", _jsonOptions) ?? new List<CounterModel>();
    }

    public async Task<CounterModel?> CreateCounterAsync(string name)
    {
        var response = await _httpClient.PostAsJsonAsync("api/counters", new { name }, _jsonOptions);
        // Unlike the category calls, a failure here reaches the caller with the API's own
        // "message" text.
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<CounterModel>(_jsonOptions);
    }

    public async Task<List<MenuItemModel>> GetMenuItemsAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<MenuItemModel>>("api/menuitems", _jsonOptions) ?? new List<MenuItemModel>();
    }

    public async Task<List<MenuItemModel>> GetMenuItemsByCategoryAsync(int categoryId)
    {
        return await _httpClient.GetFromJsonAsync<List<MenuItemModel>>($"api/menuitems/category/{categoryId}", _jsonOptions) ?? new List<MenuItemModel>();
    }

    public async Task<MenuItemModel?> CreateMenuItemAsync(CreateMenuItemModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/menuitems", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<MenuItemModel>(_jsonOptions);
    }

    public async Task<MenuItemModel?> UpdateMenuItemAsync(int id, CreateMenuItemModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/menuitems/{id}", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<MenuItemModel>(_jsonOptions);
    }

    public async Task DeleteMenuItemAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/menuitems/{id}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<TableModel>> GetTablesAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<TableModel>>("api/tables", _jsonOptions) ?? new List<TableModel>();
    }

    public async Task<TableModel?> CreateTableAsync(CreateTableModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/tables", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TableModel>(_jsonOptions);
    }

    public async Task<TableModel?> UpdateTableStatusAsync(int id, UpdateTableModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/tables/{id}/status", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TableModel>(_jsonOptions);
    }

    public async Task<TableModel?> ReleasePaidTableAsync(int id)
    {
        // The POST has no body; the table id in the path is the whole request.
        using var response = await _httpClient.PostAsync($"api/tables/{id}/release-paid", null);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<TableModel>(_jsonOptions);
    }

    public async Task<TableModel?> UpdateTableAsync(int id, UpdateTableModel model)
    {
        // This call passes no options, so the model is written with the System.Net.Http.Json web
        // defaults rather than _jsonOptions. The reply is still read with _jsonOptions.
        using var response = await _httpClient.PutAsJsonAsync($"api/tables/{id}", model);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<TableModel>(_jsonOptions);
    }

    public async Task<FloorModel?> UpdateFloorAsync(int id, FloorModel model)
    {
        // The floor is serialized with the library's web defaults, the same way as
        // UpdateTableAsync.
        using var response = await _httpClient.PutAsJsonAsync($"api/floors/{id}", model);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<FloorModel>(_jsonOptions);
    }

    public async Task DeleteTableAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/tables/{id}");
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<List<OrderModel>> GetOrdersAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<OrderModel>>("api/orders", _jsonOptions) ?? new List<OrderModel>();
    }

    public async Task<List<OrderModel>> GetOrdersForDateAsync(DateTime? date)
    {
        // With no date, the call falls back to the unfiltered order list.
        if (date is null)
        {
            return await GetOrdersAsync();
        }

        // The offset is taken for the requested date itself, so daylight saving on that day
        // counts. For example, a UTC+7 zone sends date=2024-03-05&utcOffsetMinutes=420 and a UTC-5
        // zone sends -300.
        var utcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(date.Value).TotalMinutes;
        return await _httpClient.GetFromJsonAsync<List<OrderModel>>(
                   $"api/orders?date={date:yyyy-MM-dd}&utcOffsetMinutes={utcOffsetMinutes}",
                   _jsonOptions)
               ?? new List<OrderModel>();
    }

    public async Task<List<OrderModel>> GetActiveOrdersAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<OrderModel>>("api/orders/active", _jsonOptions) ?? new List<OrderModel>();
    }

    public async Task<List<OrderModel>> GetOrdersByTableAsync(int tableId)
    {
        // The activeOnly flag limits the reply to the table's open orders.
        return await _httpClient.GetFromJsonAsync<List<OrderModel>>($"api/orders/table/{tableId}?activeOnly=true", _jsonOptions) ?? new List<OrderModel>();
    }

    public async Task<OrderModel?> CreateOrderAsync(CreateOrderModel model)
    {
        // The key joins the base address, shop id, user id and a SHA-256 hex digest of the order's
        // content fields. RequestId is left out, so two submissions with equal content from the
        // same user and shop produce the same key. The anonymous type fixes the property order, so
        // equal values always hash alike.
        var submissionKey = $"{BaseAddress}:{SessionService.Instance.CurrentShopId}:{SessionService.Instance.CurrentUser?.Id}:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { model.TableId, model.PayFirst, model.IsTakeaway, model.WaiterId, model.Notes, model.OrderItems, model.Checkout }, _jsonOptions))))}";
        // If the caller already set RequestId, it is kept and the table is not touched. Otherwise
        // an earlier failed attempt with the same key hands back its stored id, and the first
        // attempt stores a new GUID. Concurrent identical submissions also share one id.
        model.RequestId ??= PendingSubmissions.GetOrAdd(
            submissionKey,
            _ => Guid.NewGuid().ToString("D"));

        // The order is sent together with its RequestId, so every resend of the same content
        // carries the same id.
        var response = await _httpClient.PostAsJsonAsync("api/orders", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        var created = await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
        // The entry is removed only after success. If the post, the status check or the read
        // throws, the id stays in the table for the next identical attempt. Once removed, a later
        // order with equal content gets a fresh id.
        PendingSubmissions.TryRemove(submissionKey, out _);
        return created;
    }

    public async Task<OrderModel?> UpdateOrderStatusAsync(int id, UpdateOrderStatusModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/orders/{id}/status", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public Task<OrderModel?> GetOrderByIdAsync(int id)
    {
        // The task is returned directly without awaiting; a failure status still surfaces as
        // HttpRequestException when the caller awaits it.
        return _httpClient.GetFromJsonAsync<OrderModel>($"api/orders/{id}", _jsonOptions);
    }

    public async Task<OrderModel?> CheckoutOrderAsync(int id, CheckoutOrderModel model)
    {
        var response = await _httpClient.PostAsJsonAsync($"api/orders/{id}/checkout", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task SetAutoApproveAsync(bool enabled)
    {
        var response = await _httpClient.PutAsJsonAsync("api/settings/auto-approve", new { enabled }, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<List<OrderNotificationModel>> GetOrderNotificationsAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<OrderNotificationModel>>("api/notifications", _jsonOptions)
               ?? new List<OrderNotificationModel>();
    }

    public async Task ApproveOrderNotificationAsync(int id)
    {
        var response = await _httpClient.PostAsync($"api/notifications/{id}/approve", null);
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<OrderModel?> ChangeOrderTableAsync(int id, ChangeOrderTableModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/orders/{id}/table", model, _jsonOptions);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    /// <summary>
    /// Turns a failed response into an HttpRequestException whose message comes from the API body
    /// when it can, and which keeps the status code so callers can branch on it.
    /// </summary>
    private static async Task EnsureSuccessWithMessageAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure; success returns earlier and leaves the content unread
        // for the caller.
        var body = await response.Content.ReadAsStringAsync();
        var message = body.Trim();
        try
        {
            // A JSON body with a "message" property supplies that text. A null value falls back to
            // a generic sentence.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var messageElement))
            {
                message = messageElement.GetString() ?? "The request could not be completed.";
            }
        }
        catch (JsonException)
        {
            // Keep the raw body when the API returns a non-JSON error page.
        }

        // An empty or whitespace body makes Parse throw, which leaves message empty, so a bare 404
        // produces "Request failed (404).". Otherwise the trimmed raw body or the parsed message
        // is used.
        throw new HttpRequestException(
            string.IsNullOrWhiteSpace(message) ? $"Request failed ({(int)response.StatusCode})." : message,
            null,
            response.StatusCode);
    }

    private static string GetBaseAddress()
    {
        // Read once, when the client is constructed; a later change to the setting needs a new
        // ApiService.
        return new LocalSettingsService().GetApiBaseUrl();
    }

    public async Task<OrderModel?> AddOrderItemAsync(int orderId, CreateOrderItemModel model)
    {
        // Failures here raise only the generic status exception, not the API's message text.
        var response = await _httpClient.PostAsJsonAsync($"api/orders/{orderId}/items", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task<OrderModel?> UpdateOrderItemAsync(int orderId, int itemId, UpdateOrderItemModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/orders/{orderId}/items/{itemId}", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task<OrderModel?> DeleteOrderItemAsync(int orderId, int itemId)
    {
        // Even a DELETE returns the updated order, which is read from the reply.
        var response = await _httpClient.DeleteAsync($"api/orders/{orderId}/items/{itemId}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task<OrderModel?> AddOrderExpenseAsync(int orderId, CreateOrderExpenseModel model)
    {
        var response = await _httpClient.PostAsJsonAsync($"api/orders/{orderId}/expenses", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task<OrderModel?> DeleteOrderExpenseAsync(int orderId, int expenseId)
    {
        var response = await _httpClient.DeleteAsync($"api/orders/{orderId}/expenses/{expenseId}");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<OrderModel>(_jsonOptions);
    }

    public async Task DeleteOrderAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/orders/{id}");
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<string?> UploadImageAsync(string filePath)
    {
        // Disposing the multipart content also disposes the parts added to it. The separate usings
        // cover the stream if a failure happens before Add.
        using var content = new MultipartFormDataContent();
        // File.OpenRead throws if the path does not exist or cannot be read, before any request is
        // sent.
        using var fileStream = File.OpenRead(filePath);
        using var streamContent = new StreamContent(fileStream);
        var fileName = Path.GetFileName(filePath);
        // The API receives the file under the form field "file", along with the file's name
        // without its directory.
        content.Add(streamContent, "file", fileName);
        
        var response = await _httpClient.PostAsync("api/images/upload", content);
        await EnsureSuccessWithMessageAsync(response);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>(_jsonOptions);
        // The reply must contain an "imageUrl" property; GetProperty throws if it is missing, and
        // a JSON null value returns null.
        return json.GetProperty("imageUrl").GetString();
    }

    public async Task<List<ReservationModel>> GetReservationsAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<ReservationModel>>("api/reservations", _jsonOptions) ?? new List<ReservationModel>();
    }

    public async Task<ReservationModel?> CreateReservationAsync(CreateReservationModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/reservations", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ReservationModel>(_jsonOptions);
    }

    public async Task<ReservationModel?> UpdateReservationStatusAsync(int id, string status)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/reservations/{id}/status", new { status }, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ReservationModel>(_jsonOptions);
    }

    public async Task DeleteReservationAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/reservations/{id}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<List<InventoryItemModel>> GetInventoryAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<InventoryItemModel>>("api/inventory", _jsonOptions) ?? new List<InventoryItemModel>();
    }

    public async Task<InventoryItemModel?> CreateInventoryItemAsync(UpdateInventoryModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/inventory", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<InventoryItemModel>(_jsonOptions);
    }

    public async Task<InventoryItemModel?> UpdateInventoryItemAsync(int id, UpdateInventoryModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/inventory/{id}", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<InventoryItemModel>(_jsonOptions);
    }

    public async Task<InventoryItemModel?> AdjustStockAsync(int id, decimal adjustment)
    {
        var response = await _httpClient.PostAsJsonAsync($"api/inventory/{id}/adjust", new { adjustment }, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<InventoryItemModel>(_jsonOptions);
    }

    public async Task<List<FloorModel>> GetFloorsAsync()
    {
        return await _httpClient.GetFromJsonAsync<List<FloorModel>>("api/floors", _jsonOptions) ?? new List<FloorModel>();
    }

    public async Task<FloorModel?> CreateFloorAsync(FloorModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/floors", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<FloorModel>(_jsonOptions);
    }

    public async Task DeleteFloorAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/floors/{id}");
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<decimal> GetDailySalesAsync()
    {
        // Decimal is a value type, so this returns the number itself, and a non-success status
        // throws as with the other reads.
        return await _httpClient.GetFromJsonAsync<decimal>("api/reports/daily-sales", _jsonOptions);
    }

    /// <summary>
    /// The days value goes straight into the query; the default asks for the last seven.
    /// </summary>
    public async Task<List<DailySalesModel>> GetSalesSummaryAsync(int days = 7)
    {
        return await _httpClient.GetFromJsonAsync<List<DailySalesModel>>($"api/reports/sales-summary?days={days}", _jsonOptions) ?? new List<DailySalesModel>();
    }

    public async Task<List<TopItemModel>> GetTopItemsAsync(int limit = 5)
    {
        return await _httpClient.GetFromJsonAsync<List<TopItemModel>>($"api/reports/top-items?limit={limit}", _jsonOptions) ?? new List<TopItemModel>();
    }

    public async Task<List<DailyMenuTotalModel>> GetDailyMenuTotalsAsync()
    {
        // The offset uses the current moment, so "daily" means the local calendar day now in
        // effect.
        var utcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
        return await _httpClient.GetFromJsonAsync<List<DailyMenuTotalModel>>(
                   $"api/reports/daily-menu-totals?utcOffsetMinutes={utcOffsetMinutes}",
                   _jsonOptions)
               ?? new List<DailyMenuTotalModel>();
    }

    public async Task<List<WaiterKpiModel>> GetWaiterKpisAsync(int days = 30)
    {
        return await _httpClient.GetFromJsonAsync<List<WaiterKpiModel>>($"api/reports/waiter-kpis?days={days}", _jsonOptions) ?? new List<WaiterKpiModel>();
    }

    public async Task<decimal> GetDailyExpensesAsync()
    {
        return await _httpClient.GetFromJsonAsync<decimal>("api/reports/daily-expenses", _jsonOptions);
    }

    public async Task<decimal> GetDailyInventoryCostAsync()
    {
        return await _httpClient.GetFromJsonAsync<decimal>("api/reports/daily-inventory-cost", _jsonOptions);
    }

    public async Task<decimal> GetDailyProfitAsync()
    {
        return await _httpClient.GetFromJsonAsync<decimal>("api/reports/daily-profit", _jsonOptions);
    }

    public async Task<List<ShopExpenseModel>> GetShopExpensesAsync(DateTime? from = null, DateTime? to = null)
    {
        // A missing bound defaults to thirty days ago or to today. For example, with no arguments
        // on 2024-05-31 the query asks from=2024-05-01&to=2024-05-31.
        var url = $"api/shopexpenses?from={(from ?? DateTime.Today.AddDays(-30)):yyyy-MM-dd}&to={(to ?? DateTime.Today):yyyy-MM-dd}";
        return await _httpClient.GetFromJsonAsync<List<ShopExpenseModel>>(url, _jsonOptions) ?? new List<ShopExpenseModel>();
    }

    public async Task<ShopExpenseModel?> CreateShopExpenseAsync(CreateShopExpenseModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/shopexpenses", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ShopExpenseModel>(_jsonOptions);
    }

    public async Task<ShopExpenseModel?> UpdateShopExpenseAsync(int id, CreateShopExpenseModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/shopexpenses/{id}", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ShopExpenseModel>(_jsonOptions);
    }

    public async Task DeleteShopExpenseAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/shopexpenses/{id}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<SettingModel?> GetSettingsAsync()
    {
        return await _httpClient.GetFromJsonAsync<SettingModel>("api/settings", _jsonOptions);
    }

    public async Task UpdateSettingsAsync(SettingModel model)
    {
        var response = await _httpClient.PutAsJsonAsync("api/settings", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteInventoryItemAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/inventory/{id}");
        await EnsureSuccessWithMessageAsync(response);
    }

    public async Task<List<StaffModel>> GetStaffAsync()
    {
        // Before login, the staff list comes from the auth accounts endpoint; once logged in, it
        // comes from the staff endpoint.
        var endpoint = SessionService.Instance.IsLoggedIn ? "api/staffs" : "api/auth/accounts";
        // GetAsync is used instead of GetFromJsonAsync so that a failure can report the server's
        // message through EnsureSuccessWithMessageAsync.
        var response = await _httpClient.GetAsync(endpoint);
        await EnsureSuccessWithMessageAsync(response);
        return await response.Content.ReadFromJsonAsync<List<StaffModel>>(_jsonOptions) ?? new List<StaffModel>();
    }

    public async Task<StaffModel?> CreateStaffAsync(StaffModel model)
    {
        var response = await _httpClient.PostAsJsonAsync("api/staffs", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffModel>(_jsonOptions);
    }

    public async Task<StaffModel?> UpdateStaffAsync(int id, StaffModel model)
    {
        var response = await _httpClient.PutAsJsonAsync($"api/staffs/{id}", model, _jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<StaffModel>(_jsonOptions);
    }

    public async Task DeleteStaffAsync(int id)
    {
        var response = await _httpClient.DeleteAsync($"api/staffs/{id}");
        response.EnsureSuccessStatusCode();
    }

    public async Task<StaffModel?> LoginAsync(int staffId, string pinCode)
    {
        // Clearing the token first means the login request itself goes out with no previous
        // session's token from the handler lambda.
        SessionService.Instance.AccessToken = null;
        var response = await _httpClient.PostAsJsonAsync("api/auth/login", new { staffId, pinCode }, _jsonOptions);
        // Wrong credentials are reported as a null result instead of an exception. Every other
        // failure status still throws.
        if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        // The body is read once as text, so the same JSON can feed both the token lookup and the
        // staff deserialization.
        var json = await response.Content.ReadAsStringAsync();
        using var document = JsonDocument.Parse(json);
        // The token is stored before the staff model is built. A reply without "accessToken"
        // throws here and leaves the cleared token in place.
        SessionService.Instance.AccessToken = document.RootElement.GetProperty("accessToken").GetString();
        return JsonSerializer.Deserialize<StaffModel>(json, _jsonOptions);
    }
}
