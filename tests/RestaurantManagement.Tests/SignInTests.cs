/*
 * Drives LoginViewModel through its commands against a test API, using ApiHost.WaitUntilAsync to
 * wait for the properties those commands set. Sign-in state lives in SessionService.Instance,
 * which the assertions read directly. The renewal tests build their own HttpClient, with
 * TenantHeaderHandler in front of SessionRenewalHandler, to show when an expired token is renewed
 * and the request sent again.
 */
using System.Net;
using RestaurantManagement.Shared.Services;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.ViewModels;
using Xunit;

namespace RestaurantManagement.Tests;

/// <summary>
/// Jobs 1 and 3: connecting to a shop, signing in with a PIN, and renewing an expired session.
/// </summary>
public class SignInTests
{
    private static async Task<LoginViewModel> ConnectAsync(string shopCode)
    {
        // Connecting uses the shop code typed in as ShopName. The wait ends on success or on any
        // error message, so callers check which one happened.
        var login = new LoginViewModel(new HybridDataService()) { ShopName = shopCode };
        login.ConnectCommand.Execute(null);
        await ApiHost.WaitUntilAsync(() => login.IsShopConnected || login.ErrorMessage != "");
        return login;
    }

    private static async Task EnterPinAndSignInAsync(LoginViewModel login, string pin)
    {
        foreach (var digit in pin) login.KeypadCommand.Execute(digit.ToString());
        login.LoginCommand.Execute(null);
        // Waits until loading ends and either a user is signed in or an error shows.
        await ApiHost.WaitUntilAsync(() => !login.IsLoading && (SessionService.Instance.CurrentUser != null || login.ErrorMessage != ""));
    }

    [Fact]
    public async Task WaiterConnectsToTheShopAndSignsInWithTheKeypad()
    {
        await using var api = await ApiHost.StartAsync();
        var login = await ConnectAsync(ApiHost.ShopCode);
        var signedIn = false;
        login.OnLoginSuccess += () => signedIn = true;

        Assert.True(login.IsShopConnected);
        // Inactive staff are left out of the list.
        Assert.DoesNotContain(login.StaffMembers, s => !s.IsActive || s.FullName == "Ivy Inactive");
        login.SelectedStaff = login.StaffMembers.Single(s => s.Role == "Waiter");
        // Clear empties the PIN, and the keypad stops at four digits, so the trailing 9 is
        // ignored.
        login.KeypadCommand.Execute("9");
        login.ClearCommand.Execute(null);
        foreach (var digit in "44449") login.KeypadCommand.Execute(digit.ToString());
        Assert.Equal("4444", login.Pin);
        login.LoginCommand.Execute(null);
        await ApiHost.WaitUntilAsync(() => signedIn);

        Assert.Equal("Waiter", SessionService.Instance.CurrentUser?.Role);
        Assert.False(string.IsNullOrEmpty(SessionService.Instance.AccessToken));
        // The shop is remembered as the last one used.
        Assert.Equal(ApiHost.ShopCode, new LocalSettingsService().GetLastShopId());
    }

    [Fact]
    public async Task WrongPinAndUnsupportedRoleAreTurnedAway()
    {
        await using var api = await ApiHost.StartAsync();
        var login = await ConnectAsync(ApiHost.ShopCode);

        login.SelectedStaff = login.StaffMembers.Single(s => s.Role == "Cashier");
        await EnterPinAndSignInAsync(login, "0000");
        Assert.StartsWith("Invalid PIN", login.ErrorMessage);
        // A wrong PIN clears the entry and signs no one in.
        Assert.Equal("", login.Pin);
        Assert.Null(SessionService.Instance.CurrentUser);

        login.ErrorMessage = "";
        login.SelectedStaff = login.StaffMembers.Single(s => s.Role == "Kitchen");
        await EnterPinAndSignInAsync(login, "6666");
        // A role with no workspace is turned away and leaves no token behind.
        Assert.StartsWith("This role has no supported workspace", login.ErrorMessage);
        Assert.Null(SessionService.Instance.CurrentUser);
        Assert.Null(SessionService.Instance.AccessToken);
    }

    [Fact]
    public async Task UnknownShopShowsTheServerMessageAndSelectsNoShop()
    {
        await using var api = await ApiHost.StartAsync();
        var login = await ConnectAsync("NO_SUCH_SHOP");

        Assert.False(login.IsShopConnected);
        Assert.StartsWith("Shop not found or unavailable: ", login.ErrorMessage);
        // The message carries the server's text after the prefix, and no shop is selected.
        Assert.True(login.ErrorMessage.Length > "Shop not found or unavailable: ".Length);
        Assert.Null(SessionService.Instance.CurrentShopId);
    }

    /// <summary>
    /// The tenant handler sits in front of the renewal handler, which sits on a real socket
    /// handler. The base address ends in a slash so that relative paths such as api/staffs are
    /// appended to it.
    /// </summary>
    private static HttpClient RenewingClient(ApiHost api, Func<Task<bool>> renew) =>
        new(new TenantHeaderHandler(() => SessionService.Instance.CurrentShopId!, () => SessionService.Instance.AccessToken!)
        {
            InnerHandler = new SessionRenewalHandler(renew) { InnerHandler = new HttpClientHandler() }
        })
        { BaseAddress = new Uri(api.BaseUrl + "/") };

    [Fact]
    public async Task ExpiredSessionIsRenewedForTheSameStaffAndTheRequestReplayedOnce()
    {
        await using var api = await ApiHost.StartAsync();
        var manager = await ApiHost.SignInAsync(2, "2222");
        // The bad token makes the first call return 401, which triggers renewal.
        SessionService.Instance.AccessToken = "expired";
        var renewals = 0;
        using var client = RenewingClient(api, async () =>
        {
            renewals++;
            // Renewal signs in again as the staff member who is currently signed in.
            return await new ApiService().LoginAsync(SessionService.Instance.CurrentUser!.Id, "2222") != null;
        });

        var response = await client.GetAsync("api/staffs");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // One renewal and one replay give 200, with the same staff member signed in under a new
        // token.
        Assert.Equal(1, renewals);
        Assert.Equal(manager.Id, SessionService.Instance.CurrentUser?.Id);
        Assert.NotEqual("expired", SessionService.Instance.AccessToken);
    }

    [Fact]
    public async Task BackgroundWorkAndACancelledSignInKeepThe401()
    {
        await using var api = await ApiHost.StartAsync();
        await ApiHost.SignInAsync(2, "2222");
        SessionService.Instance.AccessToken = "expired";
        var renewals = 0;
        using var client = RenewingClient(api, () => { renewals++; return Task.FromResult(false); });

        // Inside BackgroundScope the 401 is returned as is, and no renewal is tried.
        using (SessionRenewalHandler.BackgroundScope())
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/staffs")).StatusCode);
        }
        Assert.Equal(0, renewals);

        // Outside the scope, renewal runs once, and because it reports failure the 401 is kept.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/staffs")).StatusCode);
        Assert.Equal(1, renewals);
    }
}
