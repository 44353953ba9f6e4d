using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using RestaurantApi;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using SQLite;
using Xunit;

// The tests share SessionService, settings.json and the local cache files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantManagement.Tests;

/// <summary>
/// Starts the API stand-in inside the test process on a loopback port and points the client at it
/// the way a user does, through settings.json; every start begins with a fresh local cache.
/// </summary>
public sealed class ApiHost : IAsyncDisposable
{
    public const string ShopCode = "DEMO01";

    private readonly WebApplication _app;

    private ApiHost(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public static async Task<ApiHost> StartAsync(int port = 0)
    {
        ResetClient();
        var app = ApiServer.Build(["--urls", $"http://127.0.0.1:{port}"]);
        await app.StartAsync();
        var host = new ApiHost(app, app.Urls.First().TrimEnd('/'));
        PointClientAt(host.BaseUrl);
        return host;
    }

    /// <summary>A started stand-in with the given staff member signed in, and the client's data service.</summary>
    public static async Task<(ApiHost Api, HybridDataService Data)> StartSignedInAsync(int staffId, string pin)
    {
        var api = await StartAsync();
        await SignInAsync(staffId, pin);
        return (api, new HybridDataService());
    }

    /// <summary>Signs in as LoginViewModel does after a good PIN.</summary>
    public static async Task<StaffModel> SignInAsync(int staffId, string pin)
    {
        SessionService.Instance.CurrentShopId = ShopCode;
        var user = await new ApiService().LoginAsync(staffId, pin);
        SessionService.Instance.CurrentUser = user ?? throw new InvalidOperationException("Sign-in refused.");
        return user;
    }

    /// <summary>Forgets the session and the local cache of earlier tests.</summary>
    public static void ResetClient()
    {
        SessionService.Instance.ClearSession();
        SQLiteAsyncConnection.ResetPool();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "restaurant_*_local.db*")) File.Delete(file);
    }

    public static void PointClientAt(string baseUrl) =>
        new LocalSettingsService().SaveSettings(new SettingModel { ConnectionString = baseUrl });

    /// <summary>A loopback port with nothing listening on it.</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
