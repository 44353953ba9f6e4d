/*
 * Drives order workflows end to end through HybridDataService against a seeded test API: placing,
 * editing, approving, moving and checking out orders, then reading the sales, stock and report
 * figures they produce. Each test starts from ApiHost.StartSignedInAsync and switches staff with
 * SignInAsync where the role matters, for example when a waiter places an order that a manager
 * then approves or checks out. Checkout takes the revision last read from the order, so tests
 * fetch the order again just before paying. KitchenPrintRecovery takes a print delegate, which
 * lets a test fail one printer and then retry.
 */
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using Xunit;

namespace RestaurantManagement.Tests;

/// <summary>
/// Jobs 4, 6, 7, 11 and 14: orders from placing to checkout, tables, requests, kitchen tickets and
/// the figures computed from them. Seed prices: Beef Burger 9.50, Chicken Fried Rice 8.00, Latte
/// 3.50, Chocolate Cake 4.25, tax 5 %.
/// </summary>
public class OrderTests
{
    /// <summary>
    /// Builds one order line. foc marks it free of charge, and the first test expects such a line
    /// to have a subtotal of 0.
    /// </summary>
    private static CreateOrderItemModel Line(int menuItemId, int quantity, bool foc = false) =>
        new() { MenuItemId = menuItemId, Quantity = quantity, IsFoc = foc };

    [Fact]
    public async Task TakeawayPaidThroughCheckoutIsCompletedWithReceiptTotalAndUsesTheRecipe()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        // The discard variable owns the host, so the host is disposed when the test ends.
        await using var _ = api;

        var order = await data.CreateOrderAsync(new CreateOrderModel
        {
            IsTakeaway = true, PayFirst = true,
            Checkout = new CheckoutOrderModel { DiscountPercent = 10, ServiceCharge = 1.5m, TaxRate = 5 },
            OrderItems = [Line(1, 2), Line(3, 1, foc: true)]
        });

        // Items 19.00, less 1.90 discount, plus 1.50 service = 18.60; 5 % tax 0.93.
        Assert.Equal(("Completed", 19.53m), (order!.Status, order.TotalAmount));
        Assert.NotNull(order.PaidAt);
        // The free Latte line adds nothing to the total.
        Assert.Equal(0, order.OrderItems.Single(i => i.IsFoc).Subtotal);
        // Selling two of item 1 draws its recipe ingredients down from stock, and the order
        // records a cost for them.
        var stock = await data.GetInventoryAsync();
        Assert.Equal(9.7m, stock.Single(i => i.Name == "Beef").Quantity);
        Assert.Equal(48, stock.Single(i => i.Name == "Burger Bun").Quantity);
        Assert.True(order.InventoryCost > 0);
    }

    [Fact]
    public async Task TableOrderIsEditedApprovedCheckedOutAndFreesTheTable()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        var order = await data.CreateOrderAsync(new CreateOrderModel { TableId = 1, Notes = "window", OrderItems = [Line(2, 1), Line(4, 1)] });
        // A table order starts Pending and marks its table Occupied.
        Assert.Equal("Pending", order!.Status);
        Assert.Equal("Occupied", (await data.GetTablesAsync()).Single(t => t.Id == 1).Status);

        // Each edit returns the updated order, which the next step reuses. Two Lattes are added,
        // the cake is doubled with an instruction, and the Lattes are removed again: 8.00 rice
        // plus 2 × 4.25 cake is 16.50.
        order = await data.AddOrderItemAsync(order.Id, Line(3, 2));
        var cake = order!.OrderItems.Single(i => i.MenuItemId == 4);
        order = await data.UpdateOrderItemAsync(order.Id, cake.Id, new UpdateOrderItemModel { Quantity = 2, SpecialInstructions = "warm" });
        order = await data.DeleteOrderItemAsync(order!.Id, order.OrderItems.Single(i => i.MenuItemId == 3).Id);
        Assert.Equal(16.5m, order!.OrderItems.Sum(i => i.Subtotal));

        // Placing the order raised a NewOrder request, and approving it moves the order to
        // InProgress.
        var request = Assert.Single(await data.GetOrderNotificationsAsync(), n => n.OrderId == order.Id);
        Assert.Equal("NewOrder", request.Type);
        await data.ApproveOrderNotificationAsync(request.Id);
        Assert.Equal("InProgress", (await data.GetOrderByIdAsync(order.Id))!.Status);
        await data.UpdateOrderStatusAsync(order.Id, new UpdateOrderStatusModel { Status = "Served" });
        // A Served order still counts as active until it is paid.
        Assert.Contains(await data.GetActiveOrdersAsync(), o => o.Id == order.Id);

        var latest = (await data.GetOrderByIdAsync(order.Id))!;
        // Checkout passes the revision just read, because an edit makes an older revision stale,
        // as the next test shows.
        var paid = await data.CheckoutOrderAsync(order.Id, new CheckoutOrderModel { ExpectedRevision = latest.Revision, TableCharge = 2 });

        // Items 16.50 plus table charge 2.00 = 18.50; the shop's 5 % tax 0.925 rounds to 0.93.
        Assert.Equal(("Completed", 19.43m), (paid!.Status, paid.TotalAmount));
        // Paying frees the table, drops the order from the active list and lists it among today's
        // orders.
        Assert.Equal("Available", (await data.GetTablesAsync()).Single(t => t.Id == 1).Status);
        Assert.DoesNotContain(await data.GetActiveOrdersAsync(), o => o.Id == order.Id);
        Assert.Contains(await data.GetOrdersForDateAsync(DateTime.Today), o => o.Id == order.Id);
    }

    [Fact]
    public async Task CheckoutWithAStaleRevisionAndCancellingAPaidOrderAreRefused()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        var order = await data.CreateOrderAsync(new CreateOrderModel { TableId = 2, OrderItems = [Line(2, 1)] });
        // This revision goes stale once the item below is added.
        var seen = order!.Revision;
        await data.AddOrderItemAsync(order.Id, Line(4, 1));

        // Checking out with the stale revision gives 409 Conflict and leaves the order unpaid.
        var stale = await Assert.ThrowsAsync<HttpRequestException>(() => data.CheckoutOrderAsync(order.Id, new CheckoutOrderModel { ExpectedRevision = seen }));
        Assert.Equal(System.Net.HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Null((await data.GetOrderByIdAsync(order.Id))!.PaidAt);

        var other = await data.CreateOrderAsync(new CreateOrderModel { TableId = 3, OrderItems = [Line(3, 1)] });
        // Deleting an unpaid order cancels it and records the signed-in staff member, id 2, and a
        // time.
        await data.DeleteOrderAsync(other!.Id);
        var cancelled = (await data.GetOrderByIdAsync(other.Id))!;
        Assert.Equal(("Cancelled", 2), (cancelled.Status, cancelled.CancelledByStaffId));
        Assert.NotNull(cancelled.CancelledAt);

        var latest = (await data.GetOrderByIdAsync(order.Id))!;
        await data.CheckoutOrderAsync(order.Id, new CheckoutOrderModel { ExpectedRevision = latest.Revision });
        // A paid order cannot be cancelled. An order with neither a table nor the takeaway flag is
        // refused as well.
        await Assert.ThrowsAsync<HttpRequestException>(() => data.DeleteOrderAsync(order.Id));
        await Assert.ThrowsAsync<HttpRequestException>(() => data.CreateOrderAsync(new CreateOrderModel { OrderItems = [Line(1, 1)] }));
    }

    [Fact]
    public async Task PayFirstTableOrderMovesTablesAndThePaidTableIsReleased()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        // Table 2 holds this unpaid order, so the paid order cannot move onto it later.
        var unpaid = await data.CreateOrderAsync(new CreateOrderModel { TableId = 2, OrderItems = [Line(3, 1)] });
        var paid = await data.CreateOrderAsync(new CreateOrderModel
        {
            TableId = 1, PayFirst = true, Checkout = new CheckoutOrderModel(), OrderItems = [Line(1, 1)]
        });
        // A pay-first table order is paid at once but stays open until its table is released.
        Assert.NotNull(paid!.PaidAt);
        Assert.NotEqual("Completed", paid.Status);

        // Moving onto table 2, which holds the unpaid order, is refused. Moving to table 3 frees
        // table 1 and occupies table 3.
        await Assert.ThrowsAsync<HttpRequestException>(() => data.ChangeOrderTableAsync(paid.Id, new ChangeOrderTableModel { TableId = 2 }));
        var moved = await data.ChangeOrderTableAsync(paid.Id, new ChangeOrderTableModel { TableId = 3 });
        Assert.Equal(3, moved!.TableId);
        var tables = await data.GetTablesAsync();
        Assert.Equal(("Available", "Occupied"), (tables.Single(t => t.Id == 1).Status, tables.Single(t => t.Id == 3).Status));

        // Release is refused for table 2, whose order is unpaid. Releasing table 3 frees it and
        // completes the paid order, while the other order stays Pending.
        await Assert.ThrowsAsync<HttpRequestException>(() => data.ReleasePaidTableAsync(2));
        var released = await data.ReleasePaidTableAsync(3);
        Assert.Equal("Available", released!.Status);
        Assert.Equal("Completed", (await data.GetOrderByIdAsync(paid.Id))!.Status);
        Assert.Equal("Pending", (await data.GetOrderByIdAsync(unpaid!.Id))!.Status);
    }

    [Fact]
    public async Task DashboardAndReportsAreComputedFromTodaysSalesAndExpenses()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        // The waiter places the order and the manager checks it out, so the sale counts toward the
        // waiter's KPIs.
        await ApiHost.SignInAsync(4, "4444");
        var waiterOrder = await data.CreateOrderAsync(new CreateOrderModel { TableId = 1, OrderItems = [Line(1, 2), Line(3, 1)] });
        await ApiHost.SignInAsync(2, "2222");
        var latest = (await data.GetOrderByIdAsync(waiterOrder!.Id))!;
        // A tax rate of 0 keeps the sale at the bare items: 2 × 9.50 + 3.50 = 22.50.
        var sale = (await data.CheckoutOrderAsync(latest.Id, new CheckoutOrderModel { ExpectedRevision = latest.Revision, TaxRate = 0 }))!;
        await data.CreateShopExpenseAsync(new CreateShopExpenseModel { Description = "Ice", Category = "General", Amount = 5, ExpenseDate = DateTime.Today });
        // This unpaid order counts as active but adds nothing to sales.
        await data.CreateOrderAsync(new CreateOrderModel { TableId = 2, OrderItems = [Line(2, 1)] });

        Assert.Equal(22.5m, sale.TotalAmount);
        Assert.Equal(22.5m, await data.GetDailySalesAsync());
        Assert.Equal(5m, await data.GetDailyExpensesAsync());
        Assert.Equal(sale.InventoryCost, await data.GetDailyInventoryCostAsync());
        // Profit is sales, less expenses, less the inventory cost of the items sold.
        Assert.Equal(22.5m - 5m - sale.InventoryCost, await data.GetDailyProfitAsync());
        Assert.Equal(22.5m, (await data.GetSalesSummaryAsync(7)).Single(d => d.Date.Date == DateTime.Today).TotalAmount);
        Assert.Equal(("Beef Burger", 2, 19m), (await data.GetTopItemsAsync(10)).Select(t => (t.ItemName, t.Quantity, t.Revenue)).First());
        Assert.Contains(await data.GetDailyMenuTotalsAsync(), t => t.MenuItemName == "Latte" && t.Quantity == 1);
        var waiter = Assert.Single(await data.GetWaiterKpisAsync(30), k => k.WaiterName == "Walt Waiter");
        Assert.Equal((1, 22.5m), (waiter.OrdersServed, waiter.Revenue));

        var dashboard = (await data.GetDashboardAsync())!;
        Assert.Equal((22.5m, 5m, 1, 1), (dashboard.DailyRevenue, dashboard.DailyExpenses, dashboard.CompletedOrdersToday, dashboard.TotalActiveOrders));
        // Only the paid order's items count: 2 burgers plus 1 Latte makes 3. The Kitchen counter
        // shows just the burgers, 2 sold for 19.00.
        Assert.Equal(3, dashboard.TodaySoldMenuTotal);
        var kitchen = dashboard.TodayCounterTotals.Single(c => c.CounterName == "Kitchen");
        Assert.Equal((2, 19m), (kitchen.Quantity, kitchen.Sales));
        Assert.Contains(dashboard.RecentOrders, o => o.Id == sale.Id);
        // The exported CSV must name the items sold.
        var csv = dashboard.SoldMenuReport!.ToCsv("Demo Bistro", "$");
        Assert.Contains("Beef Burger", csv);
        Assert.Contains("Latte", csv);
    }

    [Fact]
    public async Task WaiterRequestIsApprovedAndItsKitchenTicketPrintedOnEachPrinterOnce()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        var settings = (await data.GetSettingsAsync())!;
        // Two printer names are stored in the settings and saved, so the ticket must reach both
        // printers.
        KitchenPrinterSettings.SetPrinterNames(settings, ["Grill", "Bar"]);
        await data.UpdateSettingsAsync(settings);
        // A waiter places the order, which raises a request for the manager.
        await ApiHost.SignInAsync(4, "4444");
        var order = await data.CreateOrderAsync(new CreateOrderModel { TableId = 3, Notes = "no chili", OrderItems = [Line(2, 2)] });
        await ApiHost.SignInAsync(2, "2222");

        var request = Assert.Single(await data.GetOrderNotificationsAsync());
        Assert.Equal(("Walt Waiter", 2, "no chili"), (request.StaffName, request.Items.Single().Quantity, request.Notes));
        var printed = new List<string>();
        var barFails = true;
        // The print delegate throws for Bar while barFails is set, and otherwise records the
        // printer and the line quantity.
        var recovery = new KitchenPrintRecovery(print: (ticket, _, printer) =>
        {
            if (printer == "Bar" && barFails) throw new IOException("Bar printer offline");
            printed.Add($"{printer}:{ticket.OrderItems.Single().Quantity}");
        });

        await recovery.QueueAsync(request, (await data.GetOrderByIdAsync(order!.Id))!, (await data.GetSettingsAsync())!);
        // The retry fails on Bar. The error carries the printer's message, the order is already
        // InProgress, and the ticket stays pending.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => recovery.RetryAsync(data, request.Id));
        Assert.Contains("Bar printer offline", failure.Message);
        Assert.Equal("InProgress", (await data.GetOrderByIdAsync(order.Id))!.Status);
        Assert.Single(await recovery.PendingAsync());

        barFails = false;
        // RetryAsync without a request id still picks up the pending ticket.
        await recovery.RetryAsync(data);

        // Across both retries each printer printed the ticket exactly once, in the order the names
        // were set.
        Assert.Equal(["Grill:2", "Bar:2"], printed);
        Assert.Empty(await recovery.PendingAsync());
        // Once the ticket has printed, the request is settled and no longer listed.
        Assert.Empty(await data.GetOrderNotificationsAsync());
    }

    [Fact]
    public async Task TicketOfACancelledOrderIsKeptForReview()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        var order = await data.CreateOrderAsync(new CreateOrderModel { TableId = 1, OrderItems = [Line(1, 1)] });
        var request = Assert.Single(await data.GetOrderNotificationsAsync());
        var recovery = new KitchenPrintRecovery(print: (_, _, _) => throw new IOException("never reached"));
        var settings = new SettingModel { KitchenPrinterNames = "Grill" };

        // Queuing with settings that name no printer is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => recovery.QueueAsync(request, order!, new SettingModel()));
        // Queuing the same request twice leaves one pending ticket.
        await recovery.QueueAsync(request, order!, settings);
        await recovery.QueueAsync(request, order!, settings);
        await data.DeleteOrderAsync(order!.Id);

        // After the order is cancelled, the retry fails with a message about the cancellation, and
        // the ticket is kept instead of dropped.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => recovery.RetryAsync(data));
        Assert.Contains("cancelled", failure.Message);
        Assert.Single(await recovery.PendingAsync());
    }

    [Fact]
    public async Task AutoApproveSkipsTheRequestAndACheckoutRequestIsSettledByCheckout()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(2, "2222");
        await using var _ = api;
        // With auto-approve on, a new order goes straight to InProgress and raises no request.
        await data.SetAutoApproveAsync(true);
        var order = await data.CreateOrderAsync(new CreateOrderModel { TableId = 1, OrderItems = [Line(4, 1)] });
        Assert.Equal("InProgress", order!.Status);
        Assert.Empty(await data.GetOrderNotificationsAsync());

        // Asking for checkout raises a Checkout request, which the checkout itself settles.
        await data.UpdateOrderStatusAsync(order.Id, new UpdateOrderStatusModel { Status = "CheckoutRequested" });
        var request = Assert.Single(await data.GetOrderNotificationsAsync());
        Assert.Equal(("Checkout", order.Id), (request.Type, request.OrderId));

        var latest = (await data.GetOrderByIdAsync(order.Id))!;
        await data.CheckoutOrderAsync(order.Id, new CheckoutOrderModel { ExpectedRevision = latest.Revision });
        Assert.Empty(await data.GetOrderNotificationsAsync());
    }
}
