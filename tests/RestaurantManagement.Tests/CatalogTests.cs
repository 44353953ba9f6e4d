using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using Xunit;

namespace RestaurantManagement.Tests;

/// <summary>
/// Jobs 5, 7 to 10, 12 and 13 through HybridDataService, signed in as the admin.
/// </summary>
public class CatalogTests
{
    [Fact]
    public async Task MenuDishWithRecipeCategoryAndCounterIsAddedEditedAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        // The discard keeps the host alive until the test returns, then stops and disposes it.
        await using var _ = api;
        var category = await data.CreateCategoryAsync(new CreateCategoryModel { Name = "Soups" });
        var counter = await data.CreateCounterAsync("Soup station");
        // The dish links to the category and counter through the ids returned above, so those two
        // must be created first; the recipe line uses inventory item 4.
        var dish = await data.CreateMenuItemAsync(new CreateMenuItemModel
        {
            Name = "Tom Yum", Price = 6.5m, Description = "Spicy", CategoryId = category!.Id, CounterId = counter!.Id,
            Ingredients = [new SaveMenuItemIngredientModel { InventoryItemId = 4, Quantity = 100, Unit = "g" }]
        });
        // The service fills CategoryName from CategoryId, so the returned dish already shows
        // "Soups".
        Assert.Equal("Soups", dish!.CategoryName);

        // The update sends the whole dish, ingredient list included; the single recipe line goes
        // from 100 g to 120 g rather than a second line being added.
        await data.UpdateMenuItemAsync(dish.Id, new CreateMenuItemModel
        {
            Name = "Tom Yum Goong", Price = 7.25m, IsAvailable = false, CategoryId = category.Id, CounterId = counter.Id,
            Ingredients = [new SaveMenuItemIngredientModel { InventoryItemId = 4, Quantity = 120, Unit = "g" }]
        });
        // The category is renamed after the dish update, and the check below expects the listed
        // dish to show "Broths", not the name it had when it was saved.
        await data.UpdateCategoryAsync(category.Id, new CreateCategoryModel { Name = "Broths" });

        var listed = (await data.GetMenuItemsAsync()).Single(m => m.Id == dish.Id);
        Assert.Equal(("Tom Yum Goong", 7.25m, false, "Broths"), (listed.Name, listed.Price, listed.IsAvailable, listed.CategoryName));
        Assert.Equal(120, Assert.Single(listed.Ingredients).Quantity);
        // The count is 1 because only the new dish sits in the new category.
        Assert.Equal(1, (await data.GetCategoriesAsync()).Single(c => c.Id == category.Id).MenuItemCount);
        Assert.Contains(await data.GetCountersAsync(), c => c.Name == "Soup station");

        await data.DeleteMenuItemAsync(dish.Id);
        await data.DeleteCategoryAsync(category.Id);
        Assert.DoesNotContain(await data.GetMenuItemsAsync(), m => m.Id == dish.Id);
        Assert.DoesNotContain(await data.GetCategoriesAsync(), c => c.Id == category.Id);
    }

    [Fact]
    public async Task FloorsAndTablesAreAddedRenamedMovedAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        var floor = await data.CreateFloorAsync(new FloorModel { Name = "Rooftop" });
        var table = await data.CreateTableAsync(new CreateTableModel { TableNumber = 20, Capacity = 2, FloorId = floor!.Id });
        Assert.Equal("Available", table!.Status);

        // Moves the table from the new floor to floor 1 and gives it a name, which the list then
        // shows as DisplayName.
        await data.UpdateTableAsync(table.Id, new UpdateTableModel { TableNumber = 20, Name = "Corner", Capacity = 2, FloorId = 1 });
        await data.UpdateFloorAsync(floor.Id, new FloorModel { Id = floor.Id, Name = "Roof" });
        var edited = (await data.GetTablesAsync()).Single(t => t.Id == table.Id);
        Assert.Equal(("Corner", 1), (edited.DisplayName, edited.FloorId));
        Assert.Contains(await data.GetFloorsAsync(), f => f.Name == "Roof");

        // The table goes before its floor, because the next test shows a floor that still has
        // tables is refused.
        await data.DeleteTableAsync(table.Id);
        await data.DeleteFloorAsync(floor.Id);
        Assert.DoesNotContain(await data.GetTablesAsync(), t => t.Id == table.Id);
        Assert.DoesNotContain(await data.GetFloorsAsync(), f => f.Id == floor.Id);
    }

    [Fact]
    public async Task FloorWithTablesAndTableWithAnOpenOrderAreKept()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        // An open order on table 2 marks the table Occupied; table 2 is on floor 1, so both
        // deletes below are expected to be refused.
        await data.CreateOrderAsync(new CreateOrderModel { TableId = 2, OrderItems = [new CreateOrderItemModel { MenuItemId = 3, Quantity = 1 }] });

        var floorError = await Assert.ThrowsAsync<HttpRequestException>(() => data.DeleteFloorAsync(1));
        var tableError = await Assert.ThrowsAsync<HttpRequestException>(() => data.DeleteTableAsync(2));

        // Each refusal must carry some readable message text.
        Assert.False(string.IsNullOrWhiteSpace(floorError.Message));
        Assert.False(string.IsNullOrWhiteSpace(tableError.Message));
        // The refused delete left the table in place, still with its one open order.
        Assert.Contains(await data.GetTablesAsync(), t => t.Id == 2 && t.Status == "Occupied" && t.ActiveOrderCount == 1);
    }

    [Fact]
    public async Task ReservationIsAddedConfirmedAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        // DateTime.Today has no time of day, so this value is exactly two days ahead at 19:00 and
        // can be compared for equality after the round trip.
        var when = DateTime.Today.AddDays(2).AddHours(19);
        var reservation = await data.CreateReservationAsync(new CreateReservationModel
        {
            CustomerName = "Nan", CustomerPhone = "555-0142", ReservationDate = when, NumberOfPeople = 3, TableId = 1
        });

        // The status is set through its own call with a plain string, separate from the other
        // reservation fields.
        await data.UpdateReservationStatusAsync(reservation!.Id, "Seated");
        var listed = (await data.GetReservationsAsync()).Single(r => r.Id == reservation.Id);
        Assert.Equal(("Nan", "Seated", 3, when), (listed.CustomerName, listed.Status, listed.NumberOfPeople, listed.ReservationDate));

        await data.DeleteReservationAsync(reservation.Id);
        Assert.DoesNotContain(await data.GetReservationsAsync(), r => r.Id == reservation.Id);
    }

    [Fact]
    public async Task InventoryItemIsAddedEditedAdjustedShownOnTheMenuAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        var item = await data.CreateInventoryItemAsync(new UpdateInventoryModel
        {
            Name = "Lime soda", Quantity = 4, Unit = "each", MinimumQuantity = 5, CostPrice = 0.4m
        });
        // Quantity 4 is under MinimumQuantity 5, so the new item is flagged as low stock.
        Assert.True((await data.GetInventoryAsync()).Single(i => i.Id == item!.Id).IsLowStock);

        // ExpectedQuantity 4 matches the stock held by the API, so this edit is accepted;
        // ShowOnMenu with a barcode and category also puts the item on the menu.
        await data.UpdateInventoryItemAsync(item!.Id, new UpdateInventoryModel
        {
            ExpectedQuantity = 4, Name = "Lime soda", Quantity = 4, Unit = "each", MinimumQuantity = 5, CostPrice = 0.4m,
            ShowOnMenu = true, SellingPrice = 1.75m, Barcode = "4400", MenuCategoryId = 2
        });
        // The amount is added to the stock: 4 + 10 = 14, which is at least 5, so the item is no
        // longer low.
        var adjusted = await data.AdjustStockAsync(item.Id, 10);
        Assert.Equal(14, adjusted!.Quantity);
        Assert.False(adjusted.IsLowStock);
        // A negative decimal takes stock off: 14 - 2.5 = 11.5.
        await data.AdjustStockAsync(item.Id, -2.5m);
        Assert.Equal(11.5m, (await data.GetInventoryAsync()).Single(i => i.Id == item.Id).Quantity);

        // The menu entry is found by barcode and takes its name, its price (from SellingPrice) and
        // its category (from MenuCategoryId) from the inventory item.
        var onMenu = Assert.Single(await data.GetMenuItemsAsync(), m => m.Barcode == "4400");
        Assert.Equal(("Lime soda", 1.75m, 2), (onMenu.Name, onMenu.Price, onMenu.CategoryId));

        await data.DeleteInventoryItemAsync(item.Id);
        Assert.DoesNotContain(await data.GetInventoryAsync(), i => i.Id == item.Id);
        // Deleting the inventory item also removes its menu entry.
        Assert.DoesNotContain(await data.GetMenuItemsAsync(), m => m.Barcode == "4400");
    }

    [Fact]
    public async Task InventoryEditIsRefusedWhenTheStockChangedMeanwhile()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        // The snapshot of item 3 is taken before the stock changes.
        var rice = (await data.GetInventoryAsync()).Single(i => i.Id == 3);
        await data.AdjustStockAsync(rice.Id, -1);

        // ExpectedQuantity is the old snapshot value, which no longer matches the stock after the
        // adjustment above, so the edit is expected to be refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => data.UpdateInventoryItemAsync(rice.Id, new UpdateInventoryModel
        {
            ExpectedQuantity = rice.Quantity, Name = rice.Name, Quantity = 100, Unit = rice.Unit
        }));
        // Stock stays at snapshot - 1; the refused quantity of 100 was not written.
        Assert.Equal(rice.Quantity - 1, (await data.GetInventoryAsync()).Single(i => i.Id == 3).Quantity);
    }

    [Fact]
    public async Task ExpensesOfADateRangeAreAddedEditedAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        var today = DateTime.Today;
        var rent = await data.CreateShopExpenseAsync(new CreateShopExpenseModel { Description = "Rent", Category = "Rent", Amount = 300, ExpenseDate = today });
        // Dated 40 days back, this expense falls outside the 7-day range read below.
        await data.CreateShopExpenseAsync(new CreateShopExpenseModel { Description = "Old bill", Category = "Utilities", Amount = 99, ExpenseDate = today.AddDays(-40) });
        await data.UpdateShopExpenseAsync(rent!.Id, new CreateShopExpenseModel { Description = "Rent", Category = "Rent", Amount = 320, ExpenseDate = today, Notes = "December" });

        var inRange = await data.GetShopExpensesAsync(today.AddDays(-7), today);
        // A sum of 320 shows that only the rent is in range and that its edited amount was saved.
        Assert.Equal(320, inRange.Sum(e => e.Amount));
        Assert.Equal("December", Assert.Single(inRange).Notes);

        await data.DeleteShopExpenseAsync(rent.Id);
        // The old bill still exists, but it lies outside the range, so the range is empty.
        Assert.Empty(await data.GetShopExpensesAsync(today.AddDays(-7), today));
    }

    [Fact]
    public async Task SettingsAreSavedToTheApiAndReadBack()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        var settings = (await data.GetSettingsAsync())!;
        settings.ShopName = "Harbour Noodles";
        settings.CurrencySymbol = "Ks";
        settings.TaxRate = 7.5m;
        settings.Language = "my-MM";
        // Printer names are written into the settings object through the helper, so they are saved
        // with the update below.
        KitchenPrinterSettings.SetPrinterNames(settings, ["Grill", "Bar"]);

        await data.UpdateSettingsAsync(settings);
        // Auto-approve is saved through its own call, separate from UpdateSettingsAsync.
        await data.SetAutoApproveAsync(true);

        // A new HybridDataService instance reads the settings back, not the instance that saved
        // them.
        var saved = (await new HybridDataService().GetSettingsAsync())!;
        Assert.Equal(("Harbour Noodles", "Ks", 7.5m, "my-MM", true), (saved.ShopName, saved.CurrencySymbol, saved.TaxRate, saved.Language, saved.AutoApproveRequests));
        Assert.Equal(["Grill", "Bar"], KitchenPrinterSettings.GetPrinterNames(saved));
    }

    [Fact]
    public async Task StaffMemberIsAddedEditedWithoutLosingThePinAndDeleted()
    {
        var (api, data) = await ApiHost.StartSignedInAsync(1, "1111");
        await using var _ = api;
        var added = await data.CreateStaffAsync(new StaffModel { FullName = "Nina New", Role = "Cashier", PinCode = "7788", IsActive = true });

        // An empty PinCode on update is expected to keep the stored PIN, so the sign-in with 7788
        // below still works and returns the new role.
        await data.UpdateStaffAsync(added!.Id, new StaffModel { Id = added.Id, FullName = "Nina Senior", Role = "Manager", PinCode = "", IsActive = true });
        var listed = (await data.GetStaffAsync()).Single(s => s.Id == added.Id);
        Assert.Equal(("Nina Senior", "Manager"), (listed.FullName, listed.Role));
        Assert.Equal("Manager", (await data.LoginAsync(added.Id, "7788"))?.Role);

        // Makes the admin the session user again before the delete.
        await ApiHost.SignInAsync(1, "1111");
        await data.DeleteStaffAsync(added.Id);
        Assert.DoesNotContain(await data.GetStaffAsync(), s => s.Id == added.Id);
    }
}
