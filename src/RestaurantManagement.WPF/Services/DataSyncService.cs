/*
 * Pulls categories, menu items, tables and floors from the API in a fixed order and writes each
 * non-empty list over the local cache, feeding menu item image URLs to the image cache along the
 * way. The steps run one after another under a background scope that stays open until the method
 * returns. The first exception from any step skips the remaining steps but keeps whatever earlier
 * steps already wrote, and the method ends with an offline message instead of rethrowing.
 */
using System.Linq;
using System.Net.Http;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

/// <summary>
/// Pre-loads categories, menu items, their images, tables and floors into the local cache, reporting
/// progress as a message and a percentage from 10 to 100.
/// </summary>
public class DataSyncService
{
    private readonly ApiService _apiService;
    private readonly LocalDatabaseService _localDbService;
    private readonly ImageCacheService _imageCacheService;

    public DataSyncService()
    {
        _apiService = new ApiService();
        _localDbService = new LocalDatabaseService();
        _imageCacheService = new ImageCacheService();
    }

    public async Task SyncAllDataAsync(Action<string, int>? onProgress = null)
    {
        using var background = SessionRenewalHandler.BackgroundScope();
        try
        {
            // 1. Sync Categories
            onProgress?.Invoke("Loading categories...", 10);
            var categories = await _apiService.GetCategoriesAsync();
            // An empty list leaves the cached categories untouched rather than wiping them; the
            // same guard applies to each list below.
            if (categories.Any()) await _localDbService.ReplaceAllAsync(categories);

            // 2. Sync Menu Items
            onProgress?.Invoke("Loading menu items...", 30);
            var menuItems = await _apiService.GetMenuItemsAsync();
            if (menuItems.Any()) await _localDbService.ReplaceAllAsync(menuItems);

            // 3. Sync Images
            onProgress?.Invoke("Syncing images...", 50);
            // This still runs when no menu items came back, in which case the image cache receives
            // an empty sequence; null and empty URLs are filtered out.
            var imageUrls = menuItems.Select(m => m.ImageUrl).Where(u => !string.IsNullOrEmpty(u));
            await _imageCacheService.SyncAllImagesAsync(imageUrls);

            // 4. Sync Tables
            onProgress?.Invoke("Loading tables...", 70);
            var tables = await _apiService.GetTablesAsync();
            if (tables.Any()) await _localDbService.ReplaceAllAsync(tables);

            // 5. Floors
            onProgress?.Invoke("Loading floors...", 80);
            var floors = await _apiService.GetFloorsAsync();
            if (floors.Any()) await _localDbService.ReplaceAllAsync(floors);

            onProgress?.Invoke("Finalizing...", 100);
        }
        catch (Exception)
        {
            onProgress?.Invoke("Offline mode: Using cached data.", 100);
        }
    }
}
