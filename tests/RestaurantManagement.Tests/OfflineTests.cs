/*
 * Exercises the client's offline path against a local test API: cached catalogue reads, queued
 * orders, picture caching and the error messages built from failed responses. Several tests use
 * ApiHost.PointClientAt to aim the shared client at a free port with no listener, which makes
 * calls fail as if the server were unreachable, and then point it back. Queued orders are pushed
 * by OfflineSyncWorker through SyncQueueAsync, which polls LocalDatabaseService until no unsynced
 * order is left. SessionService.Instance and the local store are shared, so tests sign in before
 * they rely on a session.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using Xunit;

namespace RestaurantManagement.Tests;

/// <summary>
/// Jobs 15 and 17 and the cache fill after sign-in: the local cache, the offline queue, pictures,
/// and the messages ApiService makes of failed responses.
/// </summary>
public class OfflineTests
{
    [Fact]
    public async Task CacheServesCatalogOnlyWhenTheServerCannotBeReached()
    {
        // The host is not held by await using because the test shuts it down halfway, at the
        // DisposeAsync below, to cut the server off while the cache stays filled.
        var api = await ApiHost.StartAsync();
        await ApiHost.SignInAsync(2, "2222");
        var online = new HybridDataService();
        var menu = await online.GetMenuItemsAsync();
        var categories = await online.GetCategoriesAsync();
        var tables = await online.GetTablesAsync();
        var floors = await online.GetFloorsAsync();
        var settings = await online.GetSettingsAsync();

        // Signing out first shows that a refusal is not treated as being offline: the call must
        // surface the 401 instead of falling back to the cache.
        SessionService.Instance.Logout();
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => online.GetMenuItemsAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);

        await api.DisposeAsync();
        // A fresh service, created after the server is gone, can only answer from what the first
        // one cached, and each item is expected to carry IsCached.
        var offline = new HybridDataService();
        var cachedMenu = await offline.GetMenuItemsAsync();
        Assert.Equal(menu.Select(m => m.Name).Order(), cachedMenu.Select(m => m.Name).Order());
        Assert.All(cachedMenu, m => Assert.True(m.IsCached));
        Assert.Equal(categories.Count, (await offline.GetCategoriesAsync()).Count);
        Assert.Equal(tables.Count, (await offline.GetTablesAsync()).Count);
        Assert.Equal(floors.Count, (await offline.GetFloorsAsync()).Count);
        Assert.Equal(settings!.ShopName, (await offline.GetSettingsAsync())?.ShopName);
        // The dashboard has no cached copy, so it still fails when offline.
        await Assert.ThrowsAsync<HttpRequestException>(() => offline.GetDashboardAsync());
    }

    /// <summary>
    /// Places an order while the client points at a port with no listener, so HybridDataService
    /// must queue it locally instead of sending it. The saved connection string is put back
    /// afterwards so later calls reach the live host again.
    /// </summary>
    private static async Task<OrderModel?> PlaceWhileOfflineAsync(int tableId, int menuItemId)
    {
        var live = new LocalSettingsService().LoadSettings().ConnectionString!;
        ApiHost.PointClientAt($"http://127.0.0.1:{ApiHost.FreePort()}");
        var order = await new HybridDataService().CreateOrderAsync(new CreateOrderModel
        {
            TableId = tableId, OrderItems = [new CreateOrderItemModel { MenuItemId = menuItemId, Quantity = 2 }]
        });
        ApiHost.PointClientAt(live);
        return order;
    }

    /// <summary>
    /// Runs the background sync worker until the unsynced queue drains. It polls up to 100 times at
    /// 100 ms, about ten seconds, and stops the worker in finally so a failed poll does not leave
    /// it running. The final assertion turns a timeout into a test failure.
    /// </summary>
    private static async Task SyncQueueAsync(LocalDatabaseService local)
    {
        var worker = new OfflineSyncWorker();
        worker.Start();
        try
        {
            for (var i = 0; i < 100 && (await local.GetUnsyncedOrdersAsync()).Count > 0; i++) await Task.Delay(100);
        }
        finally { worker.Stop(); }
        Assert.Empty(await local.GetUnsyncedOrdersAsync());
    }

    [Fact]
    public async Task TableOrderPlacedOfflineIsUploadedOnceEvenWhenRetried()
    {
        await using var api = await ApiHost.StartAsync();
        await ApiHost.SignInAsync(4, "4444");
        var local = new LocalDatabaseService();
        var data = new HybridDataService();

        // The order comes back with status Offline and is counted in the pending summary until it
        // is synced.
        var queued = await PlaceWhileOfflineAsync(2, 2);
        Assert.Equal("Offline", queued!.Status);
        Assert.StartsWith("1 offline order(s)", await local.GetPendingOrderSummaryAsync());
        await SyncQueueAsync(local);
        var uploaded = Assert.Single(await data.GetOrdersByTableAsync(2));
        // Two of item 2 at 8.00 make 16.00, and the 5 % tax of 0.80 gives 16.80.
        Assert.Equal(16.8m, uploaded.TotalAmount);

        // Marking the uploaded record unsynced again makes the worker send it a second time. The
        // server must still hold one order for table 2, so a repeated upload creates no duplicate.
        var record = (await local.GetItemsAsync<OfflineOrderModel>()).Single();
        record.IsSynced = false;
        await local.UpsertItemAsync(record);
        await SyncQueueAsync(local);
        Assert.Single(await data.GetOrdersByTableAsync(2));

        // A second offline order for a table that has another active order is held for review.
        await PlaceWhileOfflineAsync(2, 3);
        // The worker does not upload this order: the first order stays the only one on the table,
        // and the summary reports the new one as needing review.
        await SyncQueueAsync(local);
        Assert.Equal(uploaded.Id, Assert.Single(await data.GetOrdersByTableAsync(2)).Id);
        Assert.EndsWith($"needs review: Table {uploaded.TableNumber} already has active order #{uploaded.Id}.",
            await local.GetPendingOrderSummaryAsync());
    }

    [Fact]
    public async Task PayFirstOrderIsNotQueuedWhenOffline()
    {
        await using var api = await ApiHost.StartAsync();
        await ApiHost.SignInAsync(4, "4444");
        // Pointing at a dead port before the order is placed makes the server unreachable.
        ApiHost.PointClientAt($"http://127.0.0.1:{ApiHost.FreePort()}");

        // A pay-first order must fail outright instead of being queued, so the queue stays empty.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HybridDataService().CreateOrderAsync(new CreateOrderModel
        {
            TableId = 1, PayFirst = true, OrderItems = [new CreateOrderItemModel { MenuItemId = 1, Quantity = 1 }]
        }));
        Assert.Empty(await new LocalDatabaseService().GetUnsyncedOrdersAsync());
    }

    [Fact]
    public async Task SignedInCacheFillHoldsTheCatalogAndItsPictures()
    {
        await using var api = await ApiHost.StartAsync();
        await ApiHost.SignInAsync(1, "1111");
        // A uniquely named temp file keeps runs apart, and its bytes are compared with the cached
        // copy at the end.
        var picture = Path.Combine(Path.GetTempPath(), $"dish-{Guid.NewGuid():N}.png");
        byte[] bytes = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3, 4];
        await File.WriteAllBytesAsync(picture, bytes);
        var imageUrl = await new ApiService().UploadImageAsync(picture);
        // The source is deleted here and the cached copy below, so the final file can hold these
        // bytes only if the sync downloads the picture again.
        File.Delete(picture);
        var data = new HybridDataService();
        var dish = (await data.GetMenuItemsAsync()).First(m => m.Name == "Latte");
        await data.UpdateMenuItemAsync(dish.Id, new CreateMenuItemModel
        {
            Name = dish.Name, Price = dish.Price, IsAvailable = true, CategoryId = dish.CategoryId, ImageUrl = imageUrl!
        });
        var cachedPath = new ImageCacheService().GetLocalPath(imageUrl!);
        File.Delete(cachedPath);
        // A fresh client and a new sign-in give the sync its own session, as after a login.
        ApiHost.ResetClient();
        await ApiHost.SignInAsync(1, "1111");
        var progress = new List<int>();

        // Each progress report is recorded, and the last one must be 100.
        await new DataSyncService().SyncAllDataAsync((_, percent) => progress.Add(percent));

        Assert.Equal(100, progress.Last());
        var local = new LocalDatabaseService();
        Assert.Contains(await local.GetItemsAsync<MenuItemModel>(), m => m.ImageUrl == imageUrl);
        // The counts must match the seeded tables, floors and categories.
        Assert.Equal(4, (await local.GetItemsAsync<TableModel>()).Count);
        Assert.Equal(2, (await local.GetItemsAsync<FloorModel>()).Count);
        Assert.Equal(3, (await local.GetItemsAsync<CategoryModel>()).Count);
        // The picture cache is expected under the application's base directory.
        Assert.StartsWith(AppContext.BaseDirectory, cachedPath);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(cachedPath));
    }

    [Fact]
    public async Task UploadedPictureIsCachedAtOnceUnderItsResolvedAddress()
    {
        await using var api = await ApiHost.StartAsync();
        var source = Path.Combine(Path.GetTempPath(), $"logo-{Guid.NewGuid():N}.jpg");
        await File.WriteAllBytesAsync(source, [1, 2, 3]);
        var cache = new ImageCacheService();

        // Copies a local file into the cache under a relative address. That address, and the same
        // address prefixed with the host's base URL, must map to one file that keeps the
        // extension. A missing source gives null.
        var cachedPath = await cache.CacheLocalImageAsync("uploads/logo-new.jpg", source);

        Assert.Equal(cachedPath, cache.GetLocalPath("uploads/logo-new.jpg"));
        Assert.Equal(cachedPath, cache.GetLocalPath(api.BaseUrl + "/uploads/logo-new.jpg"));
        Assert.EndsWith(".jpg", cachedPath);
        Assert.Null(await cache.CacheLocalImageAsync("uploads/missing.jpg", source + ".gone"));
        File.Delete(source);
    }

    [Fact]
    public async Task FailedRequestShowsTheJsonMessageTheRawBodyOrTheStatus()
    {
        ApiHost.ResetClient();
        // Port 0 lets the operating system pick a free port, and app.Urls holds the bound address
        // once the app has started.
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Each id yields one failure shape: a JSON body with a message, a plain-text body padded
        // with spaces, or a bare status with no body.
        app.MapDelete("/api/orders/{id:int}", (int id) => id switch
        {
            1 => Results.Json(new { message = "Completed orders cannot be cancelled." }, statusCode: 409),
            2 => Results.Text("  Gateway down  ", statusCode: 502),
            _ => Results.StatusCode(404)
        });
        await app.StartAsync();
        try
        {
            ApiHost.PointClientAt(app.Urls.First());
            var client = new ApiService();

            var json = await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteOrderAsync(1));
            var raw = await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteOrderAsync(2));
            var empty = await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteOrderAsync(3));

            // ApiService is expected to use the JSON message field, otherwise the trimmed raw
            // body, otherwise a fallback naming the status code. The status code is kept on the
            // exception.
            Assert.Equal(("Completed orders cannot be cancelled.", System.Net.HttpStatusCode.Conflict), (json.Message, json.StatusCode));
            Assert.Equal("Gateway down", raw.Message);
            Assert.Equal("Request failed (404).", empty.Message);
        }
        finally { await app.DisposeAsync(); }
    }
}
