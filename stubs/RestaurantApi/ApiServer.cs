// Stands in for the restaurant REST API that the WPF client calls (ApiService, OfflineSyncWorker,
// ImageCacheService): the app setup, the shop and sign-in checks and every route, grouped by area.
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using RestaurantManagement.Shared.Models;

namespace RestaurantApi;

/// <summary>
/// Builds the stand-in API. Each <see cref="Build"/> loads its own store from seed.json beside the
/// assembly and its own upload folder, so several servers can run in one process.
/// </summary>
public static class ApiServer
{
    private sealed record LoginRequest(int StaffId, string? PinCode);
    private sealed record AutoApproveRequest(bool Enabled);
    private sealed record AdjustRequest(decimal Adjustment);
    private sealed record StatusRequest(string? Status);
    private sealed record NameRequest(string? Name);

    private static readonly string[] PictureExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    /// <summary>
    /// The configured app, not started. Without --urls (or ASPNETCORE_URLS) it listens on
    /// http://localhost:5001. The client finds it only through the ConnectionString in its
    /// settings.json, as the README shows.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ApiServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://localhost:5001");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

        var uploads = Path.Combine(Path.GetTempPath(), "restaurant-api-uploads", Guid.NewGuid().ToString("N"));
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"), uploads);
        builder.Services.AddSingleton(store);
        // Unreadable bodies throw, so the error handler below answers them with the reason.
        builder.Services.Configure<RouteHandlerOptions>(options => options.ThrowOnBadRequest = true);

        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            try { Directory.Delete(uploads, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        });

        // Errors without a body (unknown route, unreadable JSON) still answer {"message": ...}.
        app.UseStatusCodePages(async context =>
        {
            var response = context.HttpContext.Response;
            await response.WriteAsJsonAsync(new ErrorBody(ReasonPhrases.GetReasonPhrase(response.StatusCode) is { Length: > 0 } phrase
                ? phrase : $"Request failed ({response.StatusCode})."));
        });
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (Exception error) when (!context.Response.HasStarted && error is ApiException or BadHttpRequestException or JsonException)
            {
                var (status, body) = error switch
                {
                    ApiException api => (api.Status, new ErrorBody(api.Message, api.Details)),
                    BadHttpRequestException bad => (bad.StatusCode, new ErrorBody(bad.Message)),
                    _ => (400, new ErrorBody("The request body is not valid JSON: " + error.Message)),
                };
                context.Response.Clear();
                context.Response.StatusCode = status;
                await context.Response.WriteAsJsonAsync(body);
            }
        });

        // Uploaded pictures are served without shop or sign-in, as ImageCacheService downloads them.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(uploads), RequestPath = "/uploads" });

        // Every api/ request names a known shop; all but api/auth/ need that shop's bearer token.
        // Requests then run one at a time against the in-memory store, response writing included.
        app.UseWhen(context => context.Request.Path.StartsWithSegments("/api"), api => api.Use(async (context, next) =>
        {
            var code = context.Request.Headers["X-Shop-Id"].ToString();
            if (string.IsNullOrWhiteSpace(code)) throw new ApiException(400, "Name the shop in the X-Shop-Id header.");
            var shop = store.FindShop(code) ?? throw ApiException.NotFound($"Shop '{code}' was not found.");
            await store.Gate.WaitAsync(context.RequestAborted);
            try
            {
                context.Items[typeof(Shop)] = shop;
                if (!context.Request.Path.StartsWithSegments("/api/auth"))
                {
                    var header = context.Request.Headers.Authorization.ToString();
                    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
                    context.Items[typeof(StaffModel)] = store.Authenticate(shop, token)
                        ?? throw new ApiException(401, "Your session has expired. Sign in again.");
                }
                await next();
            }
            finally { store.Gate.Release(); }
        }));

        MapRoutes(app.MapGroup("/api"), store);
        return app;
    }

    private static Shop ShopOf(HttpContext context) => (Shop)context.Items[typeof(Shop)]!;
    private static StaffModel UserOf(HttpContext context) => (StaffModel)context.Items[typeof(StaffModel)]!;

    private static void MapRoutes(RouteGroupBuilder api, Store store)
    {
        // ── Sign-in ──
        api.MapGet("auth/accounts", (HttpContext c) => ShopOf(c).GetStaff());
        api.MapPost("auth/login", (HttpContext c, LoginRequest m) =>
        {
            var shop = ShopOf(c);
            if (shop.CheckPin(m.StaffId, m.PinCode) is not { } staff)
                return Results.Json(new ErrorBody("Wrong PIN or inactive account."), statusCode: 401);
            var body = JsonSerializer.SerializeToNode(Shop.Public(staff), JsonSerializerOptions.Web)!.AsObject();
            body["accessToken"] = store.IssueToken(shop, staff.Id);
            return Results.Json(body);
        });

        // ── Staff and settings ──
        api.MapGet("staffs", (HttpContext c) => ShopOf(c).GetStaff());
        api.MapPost("staffs", (HttpContext c, StaffModel m) => ShopOf(c).CreateStaff(m));
        api.MapPut("staffs/{id:int}", (HttpContext c, int id, StaffModel m) => ShopOf(c).UpdateStaff(id, m));
        api.MapDelete("staffs/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteStaff(id, UserOf(c)); return Results.NoContent(); });
        api.MapGet("settings", (HttpContext c) => ShopOf(c).Settings);
        api.MapPut("settings", (HttpContext c, SettingModel m) => ShopOf(c).UpdateSettings(m));
        api.MapPut("settings/auto-approve", (HttpContext c, AutoApproveRequest m) =>
        {
            ShopOf(c).Settings.AutoApproveRequests = m.Enabled;
            return ShopOf(c).Settings;
        });

        // ── Menu ──
        api.MapGet("categories", (HttpContext c) => ShopOf(c).GetCategories());
        api.MapPost("categories", (HttpContext c, CreateCategoryModel m) => ShopOf(c).SaveCategory(null, m));
        api.MapPut("categories/{id:int}", (HttpContext c, int id, CreateCategoryModel m) => ShopOf(c).SaveCategory(id, m));
        api.MapDelete("categories/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteCategory(id); return Results.NoContent(); });
        api.MapGet("counters", (HttpContext c) => ShopOf(c).Counters.OrderBy(x => x.Id).ToList());
        api.MapPost("counters", (HttpContext c, NameRequest m) => ShopOf(c).CreateCounter(m.Name));
        api.MapGet("menuitems", (HttpContext c) => ShopOf(c).GetMenu());
        api.MapGet("menuitems/category/{categoryId:int}", (HttpContext c, int categoryId) =>
            ShopOf(c).GetMenu().Where(m => m.CategoryId == categoryId).ToList());
        api.MapPost("menuitems", (HttpContext c, CreateMenuItemModel m) => ShopOf(c).SaveMenuItem(null, m));
        api.MapPut("menuitems/{id:int}", (HttpContext c, int id, CreateMenuItemModel m) => ShopOf(c).SaveMenuItem(id, m));
        api.MapDelete("menuitems/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteMenuItem(id); return Results.NoContent(); });

        // ── Inventory ──
        api.MapGet("inventory", (HttpContext c) => ShopOf(c).GetInventory());
        api.MapPost("inventory", (HttpContext c, UpdateInventoryModel m) => ShopOf(c).SaveInventory(null, m));
        api.MapPut("inventory/{id:int}", (HttpContext c, int id, UpdateInventoryModel m) => ShopOf(c).SaveInventory(id, m));
        api.MapPost("inventory/{id:int}/adjust", (HttpContext c, int id, AdjustRequest m) => ShopOf(c).AdjustStock(id, m.Adjustment));
        api.MapDelete("inventory/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteInventory(id); return Results.NoContent(); });

        // ── Floors and tables ──
        api.MapGet("floors", (HttpContext c) => ShopOf(c).GetFloors());
        api.MapPost("floors", (HttpContext c, FloorModel m) => ShopOf(c).SaveFloor(null, m));
        api.MapPut("floors/{id:int}", (HttpContext c, int id, FloorModel m) => ShopOf(c).SaveFloor(id, m));
        api.MapDelete("floors/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteFloor(id); return Results.NoContent(); });
        api.MapGet("tables", (HttpContext c) => ShopOf(c).GetTables());
        api.MapPost("tables", (HttpContext c, CreateTableModel m) => ShopOf(c).CreateTable(m));
        api.MapPut("tables/{id:int}", (HttpContext c, int id, UpdateTableModel m) => ShopOf(c).UpdateTable(id, m));
        api.MapPut("tables/{id:int}/status", (HttpContext c, int id, UpdateTableModel m) => ShopOf(c).UpdateTableStatus(id, m));
        api.MapPost("tables/{id:int}/release-paid", (HttpContext c, int id) => ShopOf(c).ReleasePaidTable(id));
        api.MapDelete("tables/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteTable(id); return Results.NoContent(); });

        // ── Reservations and shop expenses ──
        api.MapGet("reservations", (HttpContext c) => ShopOf(c).GetReservations());
        api.MapPost("reservations", (HttpContext c, CreateReservationModel m) => ShopOf(c).CreateReservation(m));
        api.MapPut("reservations/{id:int}/status", (HttpContext c, int id, StatusRequest m) => ShopOf(c).UpdateReservationStatus(id, m.Status));
        api.MapDelete("reservations/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteReservation(id); return Results.NoContent(); });
        api.MapGet("shopexpenses", (HttpContext c, DateTime? from, DateTime? to) => ShopOf(c).GetShopExpenses(from, to));
        api.MapPost("shopexpenses", (HttpContext c, CreateShopExpenseModel m) => ShopOf(c).SaveShopExpense(null, m));
        api.MapPut("shopexpenses/{id:int}", (HttpContext c, int id, CreateShopExpenseModel m) => ShopOf(c).SaveShopExpense(id, m));
        api.MapDelete("shopexpenses/{id:int}", (HttpContext c, int id) => { ShopOf(c).DeleteShopExpense(id); return Results.NoContent(); });

        // ── Orders ──
        api.MapGet("orders", (HttpContext c, string? date, int? utcOffsetMinutes) =>
        {
            if (string.IsNullOrEmpty(date)) return ShopOf(c).GetOrders();
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                throw ApiException.BadRequest("The date must be written yyyy-MM-dd.");
            return ShopOf(c).GetOrdersOn(day, utcOffsetMinutes);
        });
        api.MapGet("orders/active", (HttpContext c) => ShopOf(c).GetActiveOrders());
        api.MapGet("orders/dashboard", (HttpContext c, int? utcOffsetMinutes) => ShopOf(c).Dashboard(utcOffsetMinutes));
        api.MapGet("orders/table/{tableId:int}", (HttpContext c, int tableId, bool? activeOnly) =>
            ShopOf(c).GetTableOrders(tableId, activeOnly ?? false));
        api.MapGet("orders/{id:int}", (HttpContext c, int id) => ShopOf(c).Order(id));
        api.MapPost("orders", (HttpContext c, CreateOrderModel m) => PlaceOrder(c, m, offlineUpload: false));
        api.MapPut("orders/{id:int}/status", (HttpContext c, int id, UpdateOrderStatusModel m) => ShopOf(c).UpdateStatus(id, m.Status, UserOf(c)));
        api.MapPut("orders/{id:int}/table", (HttpContext c, int id, ChangeOrderTableModel m) => ShopOf(c).ChangeTable(id, m.TableId));
        api.MapPost("orders/{id:int}/checkout", (HttpContext c, int id, CheckoutOrderModel m) => ShopOf(c).Checkout(id, m));
        api.MapPost("orders/{id:int}/items", (HttpContext c, int id, CreateOrderItemModel m) => ShopOf(c).AddItem(id, m));
        api.MapPut("orders/{id:int}/items/{itemId:int}", (HttpContext c, int id, int itemId, UpdateOrderItemModel m) => ShopOf(c).UpdateItem(id, itemId, m));
        api.MapDelete("orders/{id:int}/items/{itemId:int}", (HttpContext c, int id, int itemId) => ShopOf(c).DeleteItem(id, itemId));
        api.MapPost("orders/{id:int}/expenses", (HttpContext c, int id, CreateOrderExpenseModel m) => ShopOf(c).AddExpense(id, m));
        api.MapDelete("orders/{id:int}/expenses/{expenseId:int}", (HttpContext c, int id, int expenseId) => ShopOf(c).DeleteExpense(id, expenseId));
        api.MapDelete("orders/{id:int}", (HttpContext c, int id) => ShopOf(c).Cancel(id, UserOf(c)));

        // ── Offline upload (OfflineSyncWorker) ──
        api.MapPost("sales/orders", (HttpContext c, CreateOrderModel m) => PlaceOrder(c, m, offlineUpload: true));
        api.MapGet("sales/orders/active/{tableId:int}", (HttpContext c, int tableId) => ShopOf(c).ActiveOrderAt(tableId));

        // ── Requests ──
        api.MapGet("notifications", (HttpContext c) => ShopOf(c).GetRequests());
        api.MapPost("notifications/{id:int}/approve", (HttpContext c, int id) => { ShopOf(c).ApproveRequest(id); return Results.NoContent(); });

        // ── Pictures ──
        api.MapPost("images/upload", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) throw ApiException.BadRequest("Send the picture as multipart form data in a field named file.");
            var form = await c.Request.ReadFormAsync(c.RequestAborted);
            var file = form.Files.GetFile("file") ?? throw ApiException.BadRequest("The form has no field named file.");
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (file.Length == 0 || !PictureExtensions.Contains(extension))
                throw ApiException.BadRequest("Upload a non-empty picture (png, jpg, jpeg, gif, bmp or webp).");
            var name = Guid.NewGuid().ToString("N") + extension;
            await using (var target = File.Create(Path.Combine(store.UploadsPath, name)))
                await file.CopyToAsync(target, c.RequestAborted);
            return Results.Ok(new { imageUrl = "uploads/" + name });
        });

        // ── Reports (bare numbers for the daily figures) ──
        api.MapGet("reports/daily-sales", (HttpContext c, int? utcOffsetMinutes) => Today(c, utcOffsetMinutes).TotalAmount);
        api.MapGet("reports/daily-expenses", (HttpContext c, int? utcOffsetMinutes) => Today(c, utcOffsetMinutes).Expenses);
        api.MapGet("reports/daily-inventory-cost", (HttpContext c, int? utcOffsetMinutes) => Today(c, utcOffsetMinutes).InventoryCost);
        api.MapGet("reports/daily-profit", (HttpContext c, int? utcOffsetMinutes) => Today(c, utcOffsetMinutes).Profit);
        api.MapGet("reports/sales-summary", (HttpContext c, int? days, int? utcOffsetMinutes) => ShopOf(c).SalesSummary(days ?? 7, utcOffsetMinutes));
        api.MapGet("reports/top-items", (HttpContext c, int? limit) => ShopOf(c).TopItems(limit ?? 5));
        api.MapGet("reports/daily-menu-totals", (HttpContext c, int? utcOffsetMinutes) => ShopOf(c).DailyMenuTotals(utcOffsetMinutes));
        api.MapGet("reports/waiter-kpis", (HttpContext c, int? days, int? utcOffsetMinutes) => ShopOf(c).WaiterKpis(days ?? 30, utcOffsetMinutes));
    }

    private static DailySalesModel Today(HttpContext c, int? utcOffsetMinutes) =>
        ShopOf(c).Day(Shop.Today(utcOffsetMinutes), utcOffsetMinutes);

    /// <summary>201 with a new order; 200 with the earlier order when the RequestId was seen before.</summary>
    private static IResult PlaceOrder(HttpContext c, CreateOrderModel m, bool offlineUpload)
    {
        var order = ShopOf(c).CreateOrder(m, UserOf(c), offlineUpload, out var replay);
        return replay ? Results.Ok(order) : Results.Created($"/api/orders/{order.Id}", order);
    }
}
