/*
 * Checks the rules behind receipts, kitchen tickets, printer settings, barcode scans, API
 * addresses, picture paths, CSV export and request headers, mostly with in-memory data and no
 * server. The header test sends requests through a real HttpClient with TenantHeaderHandler in
 * front of RecordingHandler, which captures each request and answers 200 without any network call.
 */
using System.Net.Http.Headers;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.Shared.Services;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;
using Xunit;

namespace RestaurantManagement.Tests;

/// <summary>
/// The rules that receipts, kitchen tickets, printers, barcode scans, settings and headers rest on.
/// </summary>
public class RulesTests
{
    [Fact]
    public void InvoiceLinesMergeOnlyIdenticalLinesAndTrimNotes()
    {
        // The first two Tea lines merge once their notes are trimmed, giving 3 for 6.00. The free
        // line and the 3.00-priced line stay separate, so 3 lines remain.
        var lines = InvoiceLines.Combine(
        [
            new OrderItemModel { MenuItemId = 1, MenuItemName = "Tea", UnitPrice = 2, Quantity = 2, Subtotal = 4, SpecialInstructions = " no ice" },
            new OrderItemModel { MenuItemId = 1, MenuItemName = "Tea", UnitPrice = 2, Quantity = 1, Subtotal = 2, SpecialInstructions = "no ice" },
            new OrderItemModel { MenuItemId = 1, MenuItemName = "Tea", UnitPrice = 2, Quantity = 1, Subtotal = 0, IsFoc = true },
            new OrderItemModel { MenuItemId = 1, MenuItemName = "Tea", UnitPrice = 3, Quantity = 1, Subtotal = 3 },
        ]);

        Assert.Equal(3, lines.Count);
        var merged = Assert.Single(lines, l => l.SpecialInstructions == "no ice");
        Assert.Equal(3, merged.Quantity);
        Assert.Equal(6, merged.Subtotal);
        Assert.Single(lines, l => l.IsFoc);
        Assert.Single(lines, l => l.UnitPrice == 3);
    }

    [Fact]
    public void KitchenTicketCarriesOnlyTheSubmittedBatch()
    {
        var saved = new OrderModel
        {
            Id = 42, TableNumber = 7, TableName = "Patio", WaiterName = "Wai", TotalAmount = 99, Status = "InProgress",
            OrderItems = [new OrderItemModel { MenuItemId = 1, MenuItemName = "Old dish", Quantity = 3 }]
        };
        var batch = new[] { new OrderItemModel { MenuItemId = 2, MenuItemName = "Soup", Quantity = 2, SpecialInstructions = "hot" } };

        // The ticket keeps the order's id, its table and the given note. It lists only the new
        // batch, has a total of 0, and copies each line instead of reusing it.
        var ticket = KitchenSubmission.Create(saved, batch, "rush");

        Assert.Equal(42, ticket.Id);
        Assert.Equal("Patio", ticket.TableName);
        Assert.Equal("rush", ticket.Notes);
        Assert.Equal(0, ticket.TotalAmount);
        var line = Assert.Single(ticket.OrderItems);
        Assert.Equal(("Soup", 2, "hot"), (line.MenuItemName, line.Quantity, line.SpecialInstructions));
        Assert.NotSame(batch[0], line);
    }

    [Fact]
    public void KitchenPrintersAreDistinctCappedAndFallBackToTheSingleName()
    {
        // Names are trimmed, duplicates are compared without regard to case, blanks are dropped,
        // and at most five are kept: Grill, Bar, Wok, Fry and Cold, so Extra is cut.
        var settings = new SettingModel { KitchenPrinterNames = "Grill| grill |Bar||Wok|Fry|Cold|Extra" };
        Assert.Equal(["Grill", "Bar", "Wok", "Fry", "Cold"], KitchenPrinterSettings.GetPrinterNames(settings));

        // With no list, the single trimmed KitchenPrinterName is used.
        Assert.Equal(["Old"], KitchenPrinterSettings.GetPrinterNames(new SettingModel { KitchenPrinterName = " Old " }));

        // Setting the names cleans them the same way, joins them with a bar, and makes the first
        // one the single name. An empty list clears the single name to null.
        KitchenPrinterSettings.SetPrinterNames(settings, [" Bar ", "", "bar", "Wok"]);
        Assert.Equal("Bar|Wok", settings.KitchenPrinterNames);
        Assert.Equal("Bar", settings.KitchenPrinterName);
        KitchenPrinterSettings.SetPrinterNames(settings, []);
        Assert.Null(settings.KitchenPrinterName);
    }

    [Fact]
    public void BarcodeScanMatchesTrimmedAndIgnoresBlankCodes()
    {
        var items = new[]
        {
            new MenuItemModel { Id = 1, Name = "No code", Barcode = "" },
            new MenuItemModel { Id = 2, Name = "Cola", Barcode = " 8850001 " },
        };

        // The scanned code and the stored code are both trimmed, so a trailing newline still
        // matches. A blank scan does not match the item whose code is empty.
        Assert.Equal(2, MenuBarcodeSearch.Find(items, "8850001\n")?.Id);
        Assert.Null(MenuBarcodeSearch.Find(items, "   "));
        Assert.Null(MenuBarcodeSearch.Find(items, "123"));
    }

    [Fact]
    public void ApiAddressMustBeAbsoluteHttpAndLosesItsTrailingSlash()
    {
        // The address is trimmed and loses its trailing slash. Other schemes and relative paths
        // are rejected, and null falls back to the default.
        Assert.True(LocalSettingsService.TryNormalizeApiBaseUrl(" http://127.0.0.1:5001/ ", out var normalized));
        Assert.Equal("http://127.0.0.1:5001", normalized);
        Assert.False(LocalSettingsService.TryNormalizeApiBaseUrl("ftp://127.0.0.1", out _));
        Assert.False(LocalSettingsService.TryNormalizeApiBaseUrl("api/orders", out _));
        Assert.Equal(LocalSettingsService.DefaultApiBaseUrl, LocalSettingsService.NormalizeApiBaseUrl(null));
    }

    [Fact]
    public void HalfTypedPictureAddressShowsNoPicture()
    {
        // Pointing at a port with no listener keeps the lookup from reaching a server, and the
        // incomplete addresses map to an empty path.
        ApiHost.PointClientAt($"http://127.0.0.1:{ApiHost.FreePort()}");
        var cache = new ImageCacheService();

        Assert.Equal(string.Empty, cache.GetLocalPath("https:"));
        Assert.Equal(string.Empty, cache.GetLocalPath("http://"));
    }

    [Fact]
    public void SoldMenuCsvStartsWithShopAndQuotesAwkwardCells()
    {
        var report = new SoldMenuReportModel
        {
            Date = "2026-12-13",
            Columns = ["Menu item", "Quantity"],
            Rows = [["Fish, fried", "2"], ["Say \"hi\"", "1"]]
        };

        // Each line ends in CRLF, so the last split element is empty. Cells with a comma are
        // quoted, and inner quotes are doubled.
        var lines = report.ToCsv("Corner Shop", "$").Split("\r\n");

        Assert.Equal(["Corner Shop", "Date,2026-12-13", "Currency,$", "Menu item,Quantity", "\"Fish, fried\",2", "\"Say \"\"hi\"\"\",1", ""], lines);
    }

    [Fact]
    public async Task TenantHeaderReplacesTheShopAndAddsTheTokenOnlyWhenThereIsOne()
    {
        var seen = new RecordingHandler();
        var token = "abc";
        // The handler reads the shop id and the token through delegates, so changing token between
        // sends affects the next request.
        using var client = new HttpClient(new TenantHeaderHandler(() => "SHOP2", () => token) { InnerHandler = seen });
        var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/api/x");
        request.Headers.Add("X-Shop-Id", "SHOP1");
        await client.SendAsync(request);
        // An existing X-Shop-Id is replaced rather than added to, and the token becomes the
        // Authorization parameter.
        Assert.Equal(["SHOP2"], seen.Last!.Headers.GetValues("X-Shop-Id"));
        Assert.Equal("abc", seen.Last.Headers.Authorization?.Parameter);

        // With an empty token, the handler leaves the caller's Authorization header alone.
        token = "";
        request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/api/x");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "kept");
        await client.SendAsync(request);
        Assert.Equal("kept", seen.Last!.Headers.Authorization?.Parameter);
    }

    /// <summary>
    /// Ends the handler chain: it keeps the last request for inspection and answers 200 OK.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public HttpRequestMessage? Last { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Last = request;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
        }
    }
}
