// Stands in for the restaurant REST API: the in-memory data of each shop and every computation
// the client relies on (prices, totals, stock, requests, reports). Nothing here is canned; every
// figure is derived from what was stored.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RestaurantManagement.Shared.Models;

namespace RestaurantApi;

/// <summary>
/// A refusal answered as JSON {"message": ..., "details": ...} with the given HTTP status.
/// </summary>
public sealed class ApiException(int status, string message, object? details = null) : Exception(message)
{
    public int Status { get; } = status;
    public object? Details { get; } = details;

    public static ApiException BadRequest(string message) => new(400, message);
    public static ApiException NotFound(string message) => new(404, message);
    public static ApiException Conflict(string message, object? details = null) => new(409, message, details);
}

/// <summary>The error body the client reads (ApiErrorModel); details are left out when null.</summary>
public sealed record ErrorBody(
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] object? Details = null);

/// <summary>
/// Every shop of one server instance plus the issued sign-in tokens. One instance per
/// <see cref="ApiServer.Build"/>, so independent servers share nothing.
/// </summary>
public sealed class Store
{
    private readonly Dictionary<string, Shop> _shops;
    private readonly Dictionary<string, (Shop Shop, int StaffId)> _tokens = new(StringComparer.Ordinal);

    /// <summary>Every /api request runs under this gate, response writing included.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>Folder of this instance's uploaded pictures, served at /uploads.</summary>
    public string UploadsPath { get; }

    private Store(IEnumerable<Shop> shops, string uploadsPath)
    {
        _shops = shops.ToDictionary(s => s.Code, StringComparer.OrdinalIgnoreCase);
        UploadsPath = uploadsPath;
    }

    /// <summary>Reads the seed file afresh, so each call gets its own independent data.</summary>
    public static Store Load(string seedPath, string uploadsPath)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)
                   ?? throw new InvalidOperationException("The seed file is empty.");
        foreach (var shop in seed.Shops) shop.Initialise();
        Directory.CreateDirectory(uploadsPath);
        return new Store(seed.Shops, uploadsPath);
    }

    /// <summary>The shop named by an X-Shop-Id value; spaces match underscores as the login screen sends them.</summary>
    public Shop? FindShop(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : _shops.GetValueOrDefault(code.Trim().Replace(' ', '_'));

    public string IssueToken(Shop shop, int staffId)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (shop, staffId);
        return token;
    }

    /// <summary>The active staff member a token was issued to, only for the shop it was issued in.</summary>
    public StaffModel? Authenticate(Shop shop, string? token)
    {
        if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out var entry) || entry.Shop != shop) return null;
        return shop.Staff.FirstOrDefault(s => s.Id == entry.StaffId && s.IsActive);
    }

    private sealed class SeedFile
    {
        public List<Shop> Shops { get; set; } = [];
    }
}

/// <summary>
/// One shop's data. The public lists are read from the seed; orders and requests start empty.
/// Callers hold <see cref="Store.Gate"/>, so nothing here locks.
/// </summary>
public sealed class Shop
{
    /// <summary>Menu ids of inventory items shown on the menu are their inventory id plus this.</summary>
    public const int InventoryMenuIdOffset = 1_000_000;

    private static readonly string[] OrderStatuses =
        ["Pending", "InProgress", "Ready", "Served", "CheckoutRequested", "Completed", "Cancelled"];
    private static readonly string[] Roles = ["Admin", "Manager", "Cashier", "Waiter", "Kitchen"];

    public string Code { get; set; } = "";
    public SettingModel Settings { get; set; } = new();
    public List<StaffModel> Staff { get; set; } = [];
    public List<FloorModel> Floors { get; set; } = [];
    public List<TableModel> Tables { get; set; } = [];
    public List<CategoryModel> Categories { get; set; } = [];
    public List<CounterModel> Counters { get; set; } = [];
    public List<InventoryItemModel> Inventory { get; set; } = [];
    public List<MenuItemModel> MenuItems { get; set; } = [];
    public List<ShopExpenseModel> ShopExpenses { get; set; } = [];
    public List<ReservationModel> Reservations { get; set; } = [];

    private readonly List<OrderModel> _orders = [];
    private readonly List<OrderNotificationModel> _openRequests = [];
    private readonly HashSet<int> _closedRequestIds = [];
    private readonly Dictionary<string, int> _ordersByRequestId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _ordersByExternalId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _sequences = [];
    private long _revision;

    private static DateTime Now => DateTime.UtcNow;

    /// <summary>Starts every id sequence after the largest seeded id.</summary>
    internal void Initialise()
    {
        Settings.Id = 1;
        foreach (var t in Tables) t.Status = string.IsNullOrWhiteSpace(t.Status) ? "Available" : t.Status;
        foreach (var i in Inventory) if (i.LastUpdated == default) i.LastUpdated = Now;
        Seed("staff", Staff.Select(x => x.Id)); Seed("floor", Floors.Select(x => x.Id));
        Seed("table", Tables.Select(x => x.Id)); Seed("category", Categories.Select(x => x.Id));
        Seed("counter", Counters.Select(x => x.Id)); Seed("inventory", Inventory.Select(x => x.Id));
        Seed("menu", MenuItems.Select(x => x.Id)); Seed("expense", ShopExpenses.Select(x => x.Id));
        Seed("reservation", Reservations.Select(x => x.Id));
        void Seed(string kind, IEnumerable<int> ids) => _sequences[kind] = ids.DefaultIfEmpty(0).Max();
    }

    private int Next(string kind) => _sequences[kind] = _sequences.GetValueOrDefault(kind) + 1;

    private static string Required(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw ApiException.BadRequest($"{what} is required.") : value.Trim();

    // ── Staff and sign-in ───────────────────────────────────────────────

    /// <summary>A copy without the PIN, as every list and answer shows staff.</summary>
    public static StaffModel Public(StaffModel s) => new()
    {
        Id = s.Id, FullName = s.FullName, Role = s.Role, Phone = s.Phone, Email = s.Email, IsActive = s.IsActive,
    };

    public List<StaffModel> GetStaff() => Staff.OrderBy(s => s.Id).Select(Public).ToList();

    /// <summary>Null for an unknown member, a wrong PIN or an inactive member.</summary>
    public StaffModel? CheckPin(int staffId, string? pin) =>
        Staff.FirstOrDefault(s => s.Id == staffId && s.IsActive && s.PinCode == (pin ?? "").Trim());

    public StaffModel CreateStaff(StaffModel m)
    {
        var staff = new StaffModel { Id = Next("staff") };
        ApplyStaff(staff, m, requirePin: true);
        Staff.Add(staff);
        return Public(staff);
    }

    public StaffModel UpdateStaff(int id, StaffModel m)
    {
        var staff = Staff.FirstOrDefault(s => s.Id == id) ?? throw ApiException.NotFound($"Staff member {id} was not found.");
        ApplyStaff(staff, m, requirePin: false);
        return Public(staff);
    }

    /// <summary>An empty PIN on an edit keeps the old one; a new PIN must be four digits.</summary>
    private static void ApplyStaff(StaffModel staff, StaffModel m, bool requirePin)
    {
        var name = Required(m.FullName, "Full name");
        var role = Roles.FirstOrDefault(r => r.Equals(m.Role?.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? throw ApiException.BadRequest($"Role must be one of {string.Join(", ", Roles)}.");
        var pin = (m.PinCode ?? "").Trim();
        if (pin.Length > 0 || requirePin)
        {
            if (pin.Length != 4 || !pin.All(char.IsAsciiDigit)) throw ApiException.BadRequest("The PIN must be four digits.");
            staff.PinCode = pin;
        }
        staff.FullName = name;
        staff.Role = role;
        staff.Phone = m.Phone?.Trim() ?? "";
        staff.Email = m.Email?.Trim() ?? "";
        staff.IsActive = m.IsActive;
    }

    public void DeleteStaff(int id, StaffModel user)
    {
        if (id == user.Id) throw ApiException.Conflict("You cannot delete your own account while signed in.");
        if (Staff.RemoveAll(s => s.Id == id) == 0) throw ApiException.NotFound($"Staff member {id} was not found.");
    }

    // ── Settings ────────────────────────────────────────────────────────

    public SettingModel UpdateSettings(SettingModel m)
    {
        if (m.TaxRate is < 0 or > 100) throw ApiException.BadRequest("The tax rate must be between 0 and 100.");
        m.Id = 1;
        m.ShopName = string.IsNullOrWhiteSpace(m.ShopName) ? Settings.ShopName : m.ShopName.Trim();
        m.CurrencySymbol ??= "";
        m.Language = string.IsNullOrWhiteSpace(m.Language) ? Settings.Language : m.Language;
        return Settings = m;
    }

    // ── Categories, counters, menu ──────────────────────────────────────

    private IEnumerable<InventoryItemModel> MenuShownInventory => Inventory.Where(i => i.ShowOnMenu);

    public List<CategoryModel> GetCategories()
    {
        foreach (var c in Categories)
            c.MenuItemCount = MenuItems.Count(m => m.CategoryId == c.Id) + MenuShownInventory.Count(i => i.MenuCategoryId == c.Id);
        return Categories.OrderBy(c => c.Id).ToList();
    }

    private CategoryModel Category(int id) =>
        Categories.FirstOrDefault(c => c.Id == id) ?? throw ApiException.NotFound($"Category {id} was not found.");

    public CategoryModel SaveCategory(int? id, CreateCategoryModel m)
    {
        var name = Required(m.Name, "Category name");
        if (Categories.Any(c => c.Id != id && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw ApiException.Conflict($"A category named '{name}' already exists.");
        var category = id is int existing ? Category(existing) : new CategoryModel { Id = Next("category") };
        category.Name = name;
        if (id is null) Categories.Add(category);
        return GetCategories().First(c => c.Id == category.Id);
    }

    public void DeleteCategory(int id)
    {
        var category = Category(id);
        if (MenuItems.Any(m => m.CategoryId == id) || MenuShownInventory.Any(i => i.MenuCategoryId == id))
            throw ApiException.Conflict($"Category '{category.Name}' still has menu items.");
        Categories.Remove(category);
    }

    public CounterModel CreateCounter(string? name)
    {
        var trimmed = Required(name, "Counter name");
        if (Counters.Any(c => c.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
            throw ApiException.Conflict($"A counter named '{trimmed}' already exists.");
        var counter = new CounterModel { Id = Next("counter"), Name = trimmed };
        Counters.Add(counter);
        return counter;
    }

    private string CategoryName(int? id) => Categories.FirstOrDefault(c => c.Id == id)?.Name ?? "";

    /// <summary>
    /// Dishes with CategoryName filled and their recipes, then every inventory item shown on the
    /// menu, priced by SellingPrice and available while it is in stock.
    /// </summary>
    public List<MenuItemModel> GetMenu()
    {
        foreach (var m in MenuItems) m.CategoryName = CategoryName(m.CategoryId);
        return MenuItems.OrderBy(m => m.Id).Concat(MenuShownInventory.OrderBy(i => i.Id).Select(i => new MenuItemModel
        {
            Id = InventoryMenuIdOffset + i.Id,
            Name = i.Name,
            Description = $"Sold from stock ({i.Unit})",
            Price = i.SellingPrice,
            IsAvailable = i.Quantity > 0,
            ImageUrl = i.ImageUrl,
            CategoryId = i.MenuCategoryId ?? 0,
            CategoryName = CategoryName(i.MenuCategoryId),
            Barcode = i.Barcode,
        })).ToList();
    }

    public MenuItemModel SaveMenuItem(int? id, CreateMenuItemModel m)
    {
        if (id >= InventoryMenuIdOffset)
            throw ApiException.Conflict("This menu entry is an inventory item; change it in Inventory.");
        var name = Required(m.Name, "Menu item name");
        if (m.Price < 0) throw ApiException.BadRequest("The price cannot be negative.");
        Category(m.CategoryId);
        if (m.CounterId is int counterId && Counters.All(c => c.Id != counterId))
            throw ApiException.BadRequest($"Counter {counterId} does not exist.");
        var recipe = new List<SaveMenuItemIngredientModel>();
        foreach (var ingredient in m.Ingredients ?? [])
        {
            var stock = Inventory.FirstOrDefault(i => i.Id == ingredient.InventoryItemId)
                        ?? throw ApiException.BadRequest($"Inventory item {ingredient.InventoryItemId} does not exist.");
            if (ingredient.Quantity <= 0) throw ApiException.BadRequest($"The recipe quantity of {stock.Name} must be positive.");
            recipe.Add(new SaveMenuItemIngredientModel
            {
                InventoryItemId = stock.Id,
                Quantity = ingredient.Quantity,
                Unit = string.IsNullOrWhiteSpace(ingredient.Unit) ? stock.Unit : ingredient.Unit.Trim(),
            });
        }

        var item = id is int existing
            ? MenuItems.FirstOrDefault(x => x.Id == existing) ?? throw ApiException.NotFound($"Menu item {existing} was not found.")
            : new MenuItemModel { Id = Next("menu") };
        item.Name = name;
        item.Description = m.Description?.Trim() ?? "";
        item.Price = m.Price;
        item.IsAvailable = m.IsAvailable;
        item.CategoryId = m.CategoryId;
        item.CategoryName = CategoryName(m.CategoryId);
        item.CounterId = m.CounterId;
        item.ImageUrl = m.ImageUrl?.Trim() ?? "";
        item.Ingredients = recipe;
        if (id is null) MenuItems.Add(item);
        return item;
    }

    public void DeleteMenuItem(int id)
    {
        if (id >= InventoryMenuIdOffset)
            throw ApiException.Conflict("This menu entry is an inventory item; clear its Show on menu setting in Inventory.");
        if (MenuItems.RemoveAll(m => m.Id == id) == 0) throw ApiException.NotFound($"Menu item {id} was not found.");
    }

    /// <summary>The name, price and availability of a dish or a menu-shown inventory item.</summary>
    private (string Name, decimal Price, bool Available) MenuEntry(int menuItemId)
    {
        if (MenuItems.FirstOrDefault(m => m.Id == menuItemId) is { } dish) return (dish.Name, dish.Price, dish.IsAvailable);
        if (menuItemId > InventoryMenuIdOffset
            && Inventory.FirstOrDefault(i => i.Id == menuItemId - InventoryMenuIdOffset && i.ShowOnMenu) is { } stock)
            return (stock.Name, stock.SellingPrice, stock.Quantity > 0);
        throw ApiException.BadRequest($"Menu item {menuItemId} does not exist.");
    }

    // ── Inventory ───────────────────────────────────────────────────────

    private InventoryItemModel Stock(int id) =>
        Inventory.FirstOrDefault(i => i.Id == id) ?? throw ApiException.NotFound($"Inventory item {id} was not found.");

    public List<InventoryItemModel> GetInventory()
    {
        foreach (var i in Inventory) i.MenuCategoryName = CategoryName(i.MenuCategoryId);
        return Inventory.OrderBy(i => i.Id).ToList();
    }

    /// <summary>An edit whose ExpectedQuantity no longer matches the stock is refused with 409.</summary>
    public InventoryItemModel SaveInventory(int? id, UpdateInventoryModel m)
    {
        var name = Required(m.Name, "Item name");
        if (m.CostPrice < 0 || m.SellingPrice < 0 || m.MinimumQuantity < 0)
            throw ApiException.BadRequest("Prices and the minimum quantity cannot be negative.");
        if (m.MenuCategoryId is int categoryId && Categories.All(c => c.Id != categoryId))
            throw ApiException.BadRequest($"Category {categoryId} does not exist.");
        var item = id is int existing ? Stock(existing) : new InventoryItemModel { Id = Next("inventory") };
        if (id is not null && m.ExpectedQuantity is decimal expected && expected != item.Quantity)
            throw ApiException.Conflict(
                $"The stock of {item.Name} changed to {item.Quantity:0.###} {item.Unit} since it was opened (you saw {expected:0.###}). Reload and try again.");
        item.Name = name;
        item.Quantity = m.Quantity;
        item.Unit = string.IsNullOrWhiteSpace(m.Unit) ? "each" : m.Unit.Trim();
        item.MinimumQuantity = m.MinimumQuantity;
        item.CostPrice = m.CostPrice;
        item.Barcode = m.Barcode?.Trim() ?? "";
        item.ShowOnMenu = m.ShowOnMenu;
        item.SellingPrice = m.SellingPrice;
        item.MenuCategoryId = m.MenuCategoryId;
        item.MenuCategoryName = CategoryName(m.MenuCategoryId);
        item.ImageUrl = m.ImageUrl?.Trim() ?? "";
        item.LastUpdated = Now;
        if (id is null) Inventory.Add(item);
        return item;
    }

    public InventoryItemModel AdjustStock(int id, decimal adjustment)
    {
        var item = Stock(id);
        item.Quantity += adjustment;
        item.LastUpdated = Now;
        item.MenuCategoryName = CategoryName(item.MenuCategoryId);
        return item;
    }

    public void DeleteInventory(int id)
    {
        var item = Stock(id);
        if (MenuItems.FirstOrDefault(m => m.Ingredients.Any(i => i.InventoryItemId == id)) is { } dish)
            throw ApiException.Conflict($"{item.Name} is used in the recipe of {dish.Name}.");
        Inventory.Remove(item);
    }

    /// <summary>Short unit code: g, kg, ml, l or each; anything else lower-cased as given.</summary>
    private static string UnitCode(string? unit) => (unit ?? "").Trim().ToLowerInvariant() switch
    {
        "g" or "gram" or "grams" => "g",
        "kg" or "kgs" or "kilogram" or "kilograms" => "kg",
        "ml" or "milliliter" or "millilitre" or "milliliters" or "millilitres" => "ml",
        "l" or "liter" or "litre" or "liters" or "litres" => "l",
        "" or "each" or "pc" or "pcs" or "piece" or "pieces" => "each",
        var other => other,
    };

    /// <summary>
    /// A recipe quantity in the stock item's unit: g↔kg and ml↔l convert by 1000; units that
    /// cannot convert (e.g. g against each) are taken as they are.
    /// </summary>
    public static decimal ConvertUnit(decimal quantity, string? from, string? to) => (UnitCode(from), UnitCode(to)) switch
    {
        ("g", "kg") or ("ml", "l") => quantity / 1000m,
        ("kg", "g") or ("l", "ml") => quantity * 1000m,
        _ => quantity,
    };

    // ── Floors and tables ───────────────────────────────────────────────

    public List<FloorModel> GetFloors() => Floors.OrderBy(f => f.Id).ToList();

    private FloorModel Floor(int id) =>
        Floors.FirstOrDefault(f => f.Id == id) ?? throw ApiException.NotFound($"Floor {id} was not found.");

    public FloorModel SaveFloor(int? id, FloorModel m)
    {
        var name = Required(m.Name, "Floor name");
        var floor = id is int existing ? Floor(existing) : new FloorModel { Id = Next("floor") };
        floor.Name = name;
        if (id is null) Floors.Add(floor);
        return floor;
    }

    public void DeleteFloor(int id)
    {
        var floor = Floor(id);
        if (Tables.Any(t => t.FloorId == id))
            throw ApiException.Conflict($"Floor '{floor.Name}' still has tables. Move or delete them first.");
        Floors.Remove(floor);
    }

    private TableModel Table(int id) =>
        Tables.FirstOrDefault(t => t.Id == id) ?? throw ApiException.NotFound($"Table {id} was not found.");

    private static bool IsOpen(OrderModel o) => o.Status is not ("Completed" or "Cancelled");

    private List<OrderModel> OpenOrdersAt(int tableId) => _orders.Where(o => o.TableId == tableId && IsOpen(o)).ToList();

    /// <summary>
    /// Fills the fields that follow the orders: Occupied with ActiveOrderCount while the table has
    /// open orders, otherwise its stored status (e.g. Reserved) or Available; the waiter of the
    /// latest open order; the floor name.
    /// </summary>
    private TableModel View(TableModel t)
    {
        var open = OpenOrdersAt(t.Id);
        t.ActiveOrderCount = open.Count;
        t.Status = open.Count > 0 ? "Occupied"
            : string.IsNullOrWhiteSpace(t.Status) || t.Status.Equals("Occupied", StringComparison.OrdinalIgnoreCase) ? "Available"
            : t.Status;
        var latest = open.OrderByDescending(o => o.CreatedAt).FirstOrDefault();
        t.WaiterId = latest?.WaiterId;
        t.WaiterName = latest?.WaiterName ?? "";
        t.FloorName = Floors.FirstOrDefault(f => f.Id == t.FloorId)?.Name ?? "";
        return t;
    }

    public List<TableModel> GetTables() => Tables.OrderBy(t => t.FloorId).ThenBy(t => t.TableNumber).Select(View).ToList();

    public TableModel CreateTable(CreateTableModel m)
    {
        if (m.TableNumber <= 0 || m.Capacity <= 0) throw ApiException.BadRequest("The table number and capacity must be positive.");
        if (Floors.All(f => f.Id != m.FloorId)) throw ApiException.BadRequest($"Floor {m.FloorId} does not exist.");
        if (Tables.Any(t => t.TableNumber == m.TableNumber)) throw ApiException.Conflict($"Table {m.TableNumber} already exists.");
        var table = new TableModel { Id = Next("table"), TableNumber = m.TableNumber, Capacity = m.Capacity, FloorId = m.FloorId, Status = "Available" };
        Tables.Add(table);
        return View(table);
    }

    /// <summary>Edits number, name, capacity and floor; zero or blank values keep the old ones except the name.</summary>
    public TableModel UpdateTable(int id, UpdateTableModel m)
    {
        var table = Table(id);
        if (m.TableNumber > 0 && m.TableNumber != table.TableNumber)
        {
            if (Tables.Any(t => t.TableNumber == m.TableNumber)) throw ApiException.Conflict($"Table {m.TableNumber} already exists.");
            table.TableNumber = m.TableNumber;
        }
        if (m.FloorId > 0)
        {
            if (Floors.All(f => f.Id != m.FloorId)) throw ApiException.BadRequest($"Floor {m.FloorId} does not exist.");
            table.FloorId = m.FloorId;
        }
        if (m.Capacity > 0) table.Capacity = m.Capacity;
        table.Name = m.Name?.Trim() ?? "";
        foreach (var o in OpenOrdersAt(id)) { o.TableNumber = table.TableNumber; o.TableName = table.Name; }
        return View(table);
    }

    /// <summary>Stores a manual status such as Reserved; a table with open orders still shows Occupied.</summary>
    public TableModel UpdateTableStatus(int id, UpdateTableModel m)
    {
        var table = Table(id);
        table.Status = Required(m.Status, "Status");
        return View(table);
    }

    public void DeleteTable(int id)
    {
        var table = Table(id);
        if (OpenOrdersAt(id).Count > 0)
            throw ApiException.Conflict($"Table {table.TableNumber} has open orders and cannot be deleted.");
        Tables.Remove(table);
    }

    /// <summary>Completes the paid open orders of a table and frees it; refused while one is unpaid.</summary>
    public TableModel ReleasePaidTable(int id)
    {
        var table = Table(id);
        var open = OpenOrdersAt(id);
        if (open.FirstOrDefault(o => o.PaidAt is null) is { } unpaid)
            throw ApiException.Conflict($"Order #{unpaid.Id} on table {table.TableNumber} is not paid yet.");
        foreach (var order in open)
        {
            order.Status = "Completed";
            CloseRequests(order.Id);
            Touch(order);
        }
        if (table.Status.Equals("Occupied", StringComparison.OrdinalIgnoreCase)) table.Status = "Available";
        return View(table);
    }

    // ── Reservations and shop expenses ──────────────────────────────────

    public List<ReservationModel> GetReservations() => Reservations.OrderBy(r => r.ReservationDate).ToList();

    public ReservationModel CreateReservation(CreateReservationModel m)
    {
        var reservation = new ReservationModel
        {
            Id = Next("reservation"),
            CustomerName = Required(m.CustomerName, "Customer name"),
            CustomerPhone = m.CustomerPhone?.Trim() ?? "",
            ReservationDate = m.ReservationDate,
            NumberOfPeople = m.NumberOfPeople > 0 ? m.NumberOfPeople : throw ApiException.BadRequest("The number of people must be positive."),
            TableId = m.TableId,
            TableNumber = m.TableId is int tableId ? Table(tableId).TableNumber : null,
            Status = "Confirmed",
        };
        Reservations.Add(reservation);
        return reservation;
    }

    public ReservationModel UpdateReservationStatus(int id, string? status)
    {
        var reservation = Reservations.FirstOrDefault(r => r.Id == id) ?? throw ApiException.NotFound($"Reservation {id} was not found.");
        reservation.Status = Required(status, "Status");
        return reservation;
    }

    public void DeleteReservation(int id)
    {
        if (Reservations.RemoveAll(r => r.Id == id) == 0) throw ApiException.NotFound($"Reservation {id} was not found.");
    }

    /// <summary>Expenses whose date falls within from..to (whole days, either bound optional), newest first.</summary>
    public List<ShopExpenseModel> GetShopExpenses(DateTime? from, DateTime? to) => ShopExpenses
        .Where(e => (from is null || e.ExpenseDate.Date >= from.Value.Date) && (to is null || e.ExpenseDate.Date <= to.Value.Date))
        .OrderByDescending(e => e.ExpenseDate).ThenByDescending(e => e.Id).ToList();

    public ShopExpenseModel SaveShopExpense(int? id, CreateShopExpenseModel m)
    {
        var description = Required(m.Description, "Description");
        if (m.Amount < 0) throw ApiException.BadRequest("The amount cannot be negative.");
        var expense = id is int existing
            ? ShopExpenses.FirstOrDefault(e => e.Id == existing) ?? throw ApiException.NotFound($"Expense {existing} was not found.")
            : new ShopExpenseModel { Id = Next("expense") };
        expense.Description = description;
        expense.Category = m.Category?.Trim() ?? "";
        expense.Amount = m.Amount;
        expense.ExpenseDate = m.ExpenseDate == default ? DateTime.Today : m.ExpenseDate;
        expense.Notes = m.Notes?.Trim() ?? "";
        if (id is null) ShopExpenses.Add(expense);
        return expense;
    }

    public void DeleteShopExpense(int id)
    {
        if (ShopExpenses.RemoveAll(e => e.Id == id) == 0) throw ApiException.NotFound($"Expense {id} was not found.");
    }

    // ── Orders ──────────────────────────────────────────────────────────

    public OrderModel Order(int id) =>
        _orders.FirstOrDefault(o => o.Id == id) ?? throw ApiException.NotFound($"Order #{id} was not found.");

    public List<OrderModel> GetOrders() => _orders.OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id).ToList();

    /// <summary>Orders whose business day (PaidAt, else CreatedAt, shifted by the offset) is the date.</summary>
    public List<OrderModel> GetOrdersOn(DateTime date, int? utcOffsetMinutes) =>
        GetOrders().Where(o => DayOf(o.PaidAt ?? o.CreatedAt, utcOffsetMinutes) == date.Date).ToList();

    public List<OrderModel> GetActiveOrders() => _orders.Where(IsOpen).OrderBy(o => o.CreatedAt).ToList();

    public List<OrderModel> GetTableOrders(int tableId, bool activeOnly) =>
        _orders.Where(o => o.TableId == tableId && (!activeOnly || IsOpen(o))).OrderBy(o => o.CreatedAt).ToList();

    /// <summary>The latest open order of a table, for the offline upload's duplicate-table check.</summary>
    public OrderModel ActiveOrderAt(int tableId) =>
        OpenOrdersAt(tableId).OrderByDescending(o => o.CreatedAt).FirstOrDefault()
        ?? throw ApiException.NotFound($"Table {tableId} has no active order.");

    /// <summary>
    /// The bill as ReceiptService prints it: items less the discount, plus order expenses and
    /// charges (floored at 0), then tax at the order's rate or else the shop's, rounded to cents.
    /// </summary>
    public static decimal Bill(OrderModel o, decimal shopTaxRate)
    {
        var items = o.OrderItems.Sum(i => i.Subtotal);
        var discount = Math.Round(items * o.DiscountPercent / 100m, 2, MidpointRounding.AwayFromZero);
        var taxRate = Math.Clamp(o.TaxRate ?? shopTaxRate, 0m, 100m);
        var taxable = Math.Max(0m, items - discount + o.Expenses.Sum(e => e.Amount) + o.TableCharge + o.ServiceCharge + o.DeliveryFee);
        return taxable + Math.Round(taxable * taxRate / 100m, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Records a change: a new Revision, UpdatedAt, the live bill while unpaid, and the open
    /// requests of the order brought in line with it.
    /// </summary>
    private void Touch(OrderModel o)
    {
        o.Revision = (++_revision).ToString("D6", CultureInfo.InvariantCulture) + "-" + o.Id.ToString(CultureInfo.InvariantCulture);
        o.UpdatedAt = Now;
        if (o.PaidAt is null) o.TotalAmount = Bill(o, Settings.TaxRate);
        foreach (var request in _openRequests.Where(r => r.OrderId == o.Id))
        {
            request.TableNumber = o.TableNumber;
            request.IsTakeaway = o.IsTakeaway;
            request.TotalAmount = o.TotalAmount;
            request.Items = CopyItems(o.OrderItems);
        }
    }

    private static List<OrderItemModel> CopyItems(IEnumerable<OrderItemModel> items) => items.Select(i => new OrderItemModel
    {
        Id = i.Id, MenuItemId = i.MenuItemId, MenuItemName = i.MenuItemName, Quantity = i.Quantity, IsFoc = i.IsFoc,
        UnitPrice = i.UnitPrice, Subtotal = i.Subtotal, InventoryCost = i.InventoryCost, SpecialInstructions = i.SpecialInstructions,
    }).ToList();

    /// <summary>A line priced from the menu: Subtotal = UnitPrice × Quantity, FOC lines at 0.</summary>
    private OrderItemModel Line(CreateOrderItemModel m)
    {
        if (m.Quantity <= 0) throw ApiException.BadRequest("Quantities must be at least 1.");
        var (name, price, available) = MenuEntry(m.MenuItemId);
        if (!available) throw ApiException.Conflict($"{name} is not available.");
        return new OrderItemModel
        {
            Id = Next("orderItem"),
            MenuItemId = m.MenuItemId,
            MenuItemName = name,
            Quantity = m.Quantity,
            IsFoc = m.IsFoc,
            UnitPrice = price,
            Subtotal = m.IsFoc ? 0m : price * m.Quantity,
            SpecialInstructions = m.SpecialInstructions?.Trim() ?? "",
        };
    }

    /// <summary>
    /// Places an order (api/orders) or takes an offline upload (api/sales/orders). A RequestId
    /// seen before gives the same order back (replay true); an ExternalOrderId seen before is a
    /// 409 naming the existing order; an upload onto a table that has an open order is a 409 whose
    /// message holds idx_orders_no_duplicate_active_table_order. With Checkout the order is paid
    /// at once: a takeaway is then Completed, any other order stays open for preparation.
    /// </summary>
    public OrderModel CreateOrder(CreateOrderModel m, StaffModel user, bool offlineUpload, out bool replay)
    {
        replay = false;
        var requestId = m.RequestId?.Trim();
        if (!string.IsNullOrEmpty(requestId) && _ordersByRequestId.TryGetValue(requestId, out var seen))
        {
            replay = true;
            return Order(seen);
        }
        var externalId = m.ExternalOrderId?.Trim();
        if (offlineUpload && string.IsNullOrEmpty(externalId)) throw ApiException.BadRequest("ExternalOrderId is required for an upload.");
        if (!string.IsNullOrEmpty(externalId) && _ordersByExternalId.TryGetValue(externalId, out var uploaded))
            throw ApiException.Conflict($"Order {externalId} was already uploaded as order #{uploaded}.", new { id = uploaded });

        if (m.OrderItems is not { Count: > 0 }) throw ApiException.BadRequest("An order needs at least one item.");
        TableModel? table = null;
        if (!m.IsTakeaway)
        {
            table = m.TableId is int tableId ? Table(tableId) : throw ApiException.BadRequest("A table is required unless the order is takeaway.");
            if (offlineUpload && OpenOrdersAt(table.Id).Count > 0)
                throw ApiException.Conflict(
                    $"duplicate key value violates unique constraint \"idx_orders_no_duplicate_active_table_order\": table {table.TableNumber} already has an active order.");
        }
        var lines = m.OrderItems.Select(Line).ToList();
        var waiter = m.WaiterId is int waiterId ? Staff.FirstOrDefault(s => s.Id == waiterId) ?? user : user;

        var order = new OrderModel
        {
            Id = Next("order"),
            TableId = table?.Id,
            TableNumber = table?.TableNumber ?? 0,
            TableName = table?.Name ?? "",
            IsTakeaway = m.IsTakeaway,
            WaiterId = waiter.Id,
            WaiterName = waiter.FullName,
            CreatedAt = Now,
            Notes = m.Notes?.Trim() ?? "",
            OrderItems = lines,
        };
        if (m.Checkout is { } checkout) Pay(order, checkout);
        Touch(order);
        if (order.IsTakeaway && order.PaidAt is not null)
            order.Status = "Completed";
        else if (Settings.AutoApproveRequests)
            order.Status = "InProgress";
        else
        {
            order.Status = "Pending";
            Raise(order, "NewOrder", user);
        }

        _orders.Add(order);
        if (!string.IsNullOrEmpty(requestId)) _ordersByRequestId[requestId] = order.Id;
        if (!string.IsNullOrEmpty(externalId)) _ordersByExternalId[externalId] = order.Id;
        return order;
    }

    /// <summary>Takes the payment: charges, discount and tax set, total computed, stock taken, PaidAt set.</summary>
    private void Pay(OrderModel o, CheckoutOrderModel c)
    {
        if (c.TableCharge < 0 || c.ServiceCharge < 0 || c.DeliveryFee < 0)
            throw ApiException.BadRequest("Charges cannot be negative.");
        if (c.DiscountPercent is < 0 or > 100 || c.TaxRate is < 0 or > 100)
            throw ApiException.BadRequest("Discount and tax rates must be between 0 and 100.");
        o.TableCharge = c.TableCharge;
        o.ServiceCharge = c.ServiceCharge;
        o.DeliveryFee = c.DeliveryFee;
        o.DiscountPercent = c.DiscountPercent;
        o.TaxRate = c.TaxRate;
        o.TotalAmount = Bill(o, Settings.TaxRate);
        TakeStock(o);
        o.PaidAt = Now;
    }

    /// <summary>
    /// Takes each line's recipe off the stock (recipe quantity × ordered quantity, in the stock
    /// item's unit), or for a menu-shown inventory item its own quantity, and records the cost
    /// price of what was used on the line and the order. FOC lines use stock too.
    /// </summary>
    private void TakeStock(OrderModel o)
    {
        foreach (var line in o.OrderItems)
        {
            var uses = new List<(InventoryItemModel Item, decimal Quantity)>();
            if (MenuItems.FirstOrDefault(m => m.Id == line.MenuItemId) is { } dish)
            {
                foreach (var ingredient in dish.Ingredients)
                    if (Inventory.FirstOrDefault(i => i.Id == ingredient.InventoryItemId) is { } stock)
                        uses.Add((stock, ConvertUnit(ingredient.Quantity, ingredient.Unit, stock.Unit) * line.Quantity));
            }
            else if (line.MenuItemId > InventoryMenuIdOffset
                     && Inventory.FirstOrDefault(i => i.Id == line.MenuItemId - InventoryMenuIdOffset) is { } sold)
                uses.Add((sold, line.Quantity));

            foreach (var (item, quantity) in uses)
            {
                item.Quantity -= quantity;
                item.LastUpdated = Now;
            }
            line.InventoryCost = Math.Round(uses.Sum(u => u.Quantity * u.Item.CostPrice), 2, MidpointRounding.AwayFromZero);
        }
        o.InventoryCost = o.OrderItems.Sum(i => i.InventoryCost);
    }

    /// <summary>
    /// Settles an order: refused with 409 when ExpectedRevision is stale or the order is closed.
    /// An unpaid order is paid (see <see cref="Pay"/>); an order already paid only finishes
    /// service. Either way it becomes Completed and its requests close.
    /// </summary>
    public OrderModel Checkout(int id, CheckoutOrderModel c)
    {
        var order = Order(id);
        if (order.Status == "Cancelled") throw ApiException.Conflict($"Order #{id} was cancelled and cannot be checked out.");
        if (order.Status == "Completed") throw ApiException.Conflict($"Order #{id} is already completed.");
        if (c.ExpectedRevision is not null && c.ExpectedRevision != order.Revision)
            throw ApiException.Conflict($"Order #{id} changed since it was opened. Refresh it and check out again.");
        if (order.PaidAt is null) Pay(order, c);
        order.Status = "Completed";
        CloseRequests(id);
        Touch(order);
        return order;
    }

    /// <summary>
    /// Moves an order through its statuses. Leaving Pending closes its NewOrder request;
    /// CheckoutRequested raises a Checkout request; Completed needs a paid order; Cancelled cancels.
    /// </summary>
    public OrderModel UpdateStatus(int id, string? status, StaffModel user)
    {
        var wanted = OrderStatuses.FirstOrDefault(s => s.Equals(status?.Trim(), StringComparison.OrdinalIgnoreCase))
                     ?? throw ApiException.BadRequest($"Status must be one of {string.Join(", ", OrderStatuses)}.");
        var order = Order(id);
        if (!IsOpen(order)) throw ApiException.Conflict($"Order #{id} is already {order.Status}.");
        if (wanted == "Cancelled") return Cancel(id, user);
        if (wanted == "Completed" && order.PaidAt is null)
            throw ApiException.Conflict($"Order #{id} is not paid yet; check it out to complete it.");

        if (wanted != "Pending") CloseRequests(id, "NewOrder");
        if (wanted == "Completed") CloseRequests(id);
        order.Status = wanted;
        Touch(order);
        if (wanted == "CheckoutRequested" && !_openRequests.Any(r => r.OrderId == id && r.Type == "Checkout"))
            Raise(order, "Checkout", user);
        return order;
    }

    /// <summary>Cancels an open order; a Completed or Cancelled one is refused with 409.</summary>
    public OrderModel Cancel(int id, StaffModel user)
    {
        var order = Order(id);
        if (!IsOpen(order)) throw ApiException.Conflict($"Order #{id} is already {order.Status} and cannot be cancelled.");
        order.Status = "Cancelled";
        order.CancelledAt = Now;
        order.CancelledByStaffId = user.Id;
        CloseRequests(id);
        Touch(order);
        return order;
    }

    /// <summary>Moves an open order to another table, which must be available.</summary>
    public OrderModel ChangeTable(int id, int tableId)
    {
        var order = Order(id);
        if (!IsOpen(order)) throw ApiException.Conflict($"Order #{id} is already {order.Status}.");
        var table = View(Table(tableId));
        if (table.Id == order.TableId) throw ApiException.Conflict($"Order #{id} is already at table {table.TableNumber}.");
        if (table.Status != "Available") throw ApiException.Conflict($"Table {table.TableNumber} is not available.");
        order.TableId = table.Id;
        order.TableNumber = table.TableNumber;
        order.TableName = table.Name;
        order.IsTakeaway = false;
        Touch(order);
        return order;
    }

    /// <summary>An order whose lines may still change: open, unpaid and not awaiting checkout.</summary>
    private OrderModel Editable(int id)
    {
        var order = Order(id);
        if (!IsOpen(order)) throw ApiException.Conflict($"Order #{id} is already {order.Status}.");
        if (order.PaidAt is not null) throw ApiException.Conflict($"Order #{id} is already paid and cannot change.");
        if (order.Status == "CheckoutRequested") throw ApiException.Conflict($"Checkout of order #{id} is awaiting approval.");
        return order;
    }

    public OrderModel AddItem(int id, CreateOrderItemModel m)
    {
        var order = Editable(id);
        order.OrderItems.Add(Line(m));
        Touch(order);
        return order;
    }

    public OrderModel UpdateItem(int id, int itemId, UpdateOrderItemModel m)
    {
        var order = Editable(id);
        var line = order.OrderItems.FirstOrDefault(i => i.Id == itemId) ?? throw ApiException.NotFound($"Item {itemId} is not on order #{id}.");
        if (m.Quantity <= 0) throw ApiException.BadRequest("Quantities must be at least 1.");
        line.Quantity = m.Quantity;
        line.SpecialInstructions = m.SpecialInstructions?.Trim() ?? "";
        line.Subtotal = line.IsFoc ? 0m : line.UnitPrice * line.Quantity;
        Touch(order);
        return order;
    }

    public OrderModel DeleteItem(int id, int itemId)
    {
        var order = Editable(id);
        var line = order.OrderItems.FirstOrDefault(i => i.Id == itemId) ?? throw ApiException.NotFound($"Item {itemId} is not on order #{id}.");
        if (order.OrderItems.Count == 1) throw ApiException.Conflict("An order keeps at least one item; cancel the order instead.");
        order.OrderItems.Remove(line);
        Touch(order);
        return order;
    }

    public OrderModel AddExpense(int id, CreateOrderExpenseModel m)
    {
        var order = Editable(id);
        var description = Required(m.Description, "Description");
        if (m.Amount < 0) throw ApiException.BadRequest("The amount cannot be negative.");
        order.Expenses.Add(new OrderExpenseModel { Id = Next("orderExpense"), Description = description, Amount = m.Amount, CreatedAt = Now });
        Touch(order);
        return order;
    }

    public OrderModel DeleteExpense(int id, int expenseId)
    {
        var order = Editable(id);
        if (order.Expenses.RemoveAll(e => e.Id == expenseId) == 0) throw ApiException.NotFound($"Expense {expenseId} is not on order #{id}.");
        Touch(order);
        return order;
    }

    // ── Requests (notifications) ────────────────────────────────────────

    private void Raise(OrderModel o, string type, StaffModel by) => _openRequests.Add(new OrderNotificationModel
    {
        Id = Next("request"),
        Type = type,
        OrderId = o.Id,
        TableNumber = o.TableNumber,
        IsTakeaway = o.IsTakeaway,
        StaffName = by.FullName,
        CreatedAt = Now,
        TotalAmount = o.TotalAmount,
        Notes = o.Notes,
        Items = CopyItems(o.OrderItems),
    });

    private void CloseRequests(int orderId, string? type = null)
    {
        foreach (var request in _openRequests.Where(r => r.OrderId == orderId && (type is null || r.Type == type)).ToList())
        {
            _openRequests.Remove(request);
            _closedRequestIds.Add(request.Id);
        }
    }

    public List<OrderNotificationModel> GetRequests() => _openRequests.OrderBy(r => r.CreatedAt).ToList();

    /// <summary>
    /// Approves a request: a Pending order becomes InProgress and the request leaves the list.
    /// Approving a request already closed succeeds again (the kitchen print retry resends it).
    /// </summary>
    public void ApproveRequest(int id)
    {
        var request = _openRequests.FirstOrDefault(r => r.Id == id);
        if (request is null)
        {
            if (_closedRequestIds.Contains(id)) return;
            throw ApiException.NotFound($"Request {id} was not found.");
        }
        if (request.Type == "Checkout")
            throw ApiException.Conflict($"Checkout of order #{request.OrderId} is settled by checking the order out.");
        _openRequests.Remove(request);
        _closedRequestIds.Add(id);
        var order = Order(request.OrderId);
        if (order.Status == "Pending")
        {
            order.Status = "InProgress";
            Touch(order);
        }
    }

    // ── Reports and dashboard ───────────────────────────────────────────

    /// <summary>The business day of a UTC time: shifted by the offset, else the server's local day.</summary>
    public static DateTime DayOf(DateTime utc, int? utcOffsetMinutes)
    {
        var asUtc = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var day = (utcOffsetMinutes is int offset ? asUtc.AddMinutes(offset) : asUtc.ToLocalTime()).Date;
        return DateTime.SpecifyKind(day, DateTimeKind.Unspecified);
    }

    public static DateTime Today(int? utcOffsetMinutes) => DayOf(DateTime.UtcNow, utcOffsetMinutes);

    /// <summary>Sales are paid, non-cancelled orders, dated by PaidAt.</summary>
    private IEnumerable<OrderModel> SalesOn(DateTime day, int? offset) =>
        _orders.Where(o => o.PaidAt is not null && o.Status != "Cancelled" && DayOf(o.PaidAt.Value, offset) == day);

    public DailySalesModel Day(DateTime day, int? offset)
    {
        var sales = SalesOn(day, offset).ToList();
        var total = sales.Sum(o => o.TotalAmount);
        var expenses = ShopExpenses.Where(e => e.ExpenseDate.Date == day).Sum(e => e.Amount);
        var inventoryCost = sales.Sum(o => o.InventoryCost);
        return new DailySalesModel
        {
            Date = day, TotalAmount = total, Expenses = expenses, InventoryCost = inventoryCost,
            Profit = total - expenses - inventoryCost, OrderCount = sales.Count,
        };
    }

    /// <summary>One row per day for the last <paramref name="days"/> days, oldest first, today last.</summary>
    public List<DailySalesModel> SalesSummary(int days, int? offset)
    {
        var count = Math.Clamp(days, 1, 366);
        var first = Today(offset).AddDays(1 - count);
        return Enumerable.Range(0, count).Select(i => Day(first.AddDays(i), offset)).ToList();
    }

    private IEnumerable<OrderModel> AllSales => _orders.Where(o => o.PaidAt is not null && o.Status != "Cancelled");

    /// <summary>Best sellers over all sales by quantity (FOC included), with revenue, cost and profit.</summary>
    public List<TopItemModel> TopItems(int limit) => AllSales.SelectMany(o => o.OrderItems)
        .GroupBy(i => i.MenuItemName)
        .Select(g => new TopItemModel
        {
            ItemName = g.Key,
            Quantity = g.Sum(i => i.Quantity),
            Revenue = g.Sum(i => i.Subtotal),
            InventoryCost = g.Sum(i => i.InventoryCost),
            Profit = g.Sum(i => i.Subtotal - i.InventoryCost),
        })
        .OrderByDescending(t => t.Quantity).ThenByDescending(t => t.Revenue).ThenBy(t => t.ItemName)
        .Take(Math.Clamp(limit, 1, 100)).ToList();

    /// <summary>Sold lines per item name: quantity and sales, most sold first.</summary>
    private static IEnumerable<(string Name, int Quantity, decimal Sales)> ByItem(IEnumerable<OrderItemModel> lines) => lines
        .GroupBy(i => i.MenuItemName)
        .Select(g => (Name: g.Key, Quantity: g.Sum(i => i.Quantity), Sales: g.Sum(i => i.Subtotal)))
        .OrderByDescending(t => t.Quantity).ThenBy(t => t.Name);

    public List<DailyMenuTotalModel> DailyMenuTotals(int? offset) => ByItem(SalesOn(Today(offset), offset).SelectMany(o => o.OrderItems))
        .Select(t => new DailyMenuTotalModel { MenuItemName = t.Name, Quantity = t.Quantity, TotalAmount = t.Sales })
        .ToList();

    /// <summary>Per waiter over the last <paramref name="days"/> days: paid orders, distinct tables and revenue.</summary>
    public List<WaiterKpiModel> WaiterKpis(int days, int? offset)
    {
        var first = Today(offset).AddDays(1 - Math.Clamp(days, 1, 366));
        return AllSales.Where(o => o.WaiterId is not null && DayOf(o.PaidAt!.Value, offset) >= first)
            .GroupBy(o => o.WaiterId!.Value)
            .Select(g => new WaiterKpiModel
            {
                WaiterId = g.Key,
                WaiterName = Staff.FirstOrDefault(s => s.Id == g.Key)?.FullName ?? g.First().WaiterName,
                OrdersServed = g.Count(),
                TablesServed = g.Where(o => o.TableId is not null).Select(o => o.TableId).Distinct().Count(),
                Revenue = g.Sum(o => o.TotalAmount),
            })
            .OrderByDescending(k => k.Revenue).ThenBy(k => k.WaiterName).ToList();
    }

    public DashboardModel Dashboard(int? offset)
    {
        var today = Today(offset);
        var figures = Day(today, offset);
        var tables = GetTables();
        var soldLines = SalesOn(today, offset).SelectMany(o => o.OrderItems).ToList();
        var counterOf = MenuItems.ToDictionary(m => m.Id, m => m.CounterId);

        List<TodaySoldMenuItemModel> ItemsOf(IEnumerable<OrderItemModel> lines) => ByItem(lines)
            .Select(t => new TodaySoldMenuItemModel { MenuItemName = t.Name, Quantity = t.Quantity, Sales = t.Sales })
            .ToList();
        TodayCounterTotalModel CounterTotal(string name, List<OrderItemModel> lines) => new()
        {
            CounterName = name, Quantity = lines.Sum(i => i.Quantity), Sales = lines.Sum(i => i.Subtotal), Items = ItemsOf(lines),
        };

        var counterTotals = Counters.OrderBy(c => c.Id)
            .Select(c => CounterTotal(c.Name, soldLines.Where(i => counterOf.GetValueOrDefault(i.MenuItemId) == c.Id).ToList()))
            .ToList();
        var unassigned = soldLines.Where(i => counterOf.GetValueOrDefault(i.MenuItemId) is not int id || Counters.All(c => c.Id != id)).ToList();
        if (unassigned.Count > 0) counterTotals.Add(CounterTotal("No counter", unassigned));

        return new DashboardModel
        {
            TotalActiveOrders = _orders.Count(IsOpen),
            AvailableTables = tables.Count(t => t.Status == "Available"),
            OccupiedTables = tables.Count(t => t.Status == "Occupied"),
            TotalTables = tables.Count,
            DailyRevenue = figures.TotalAmount,
            DailyExpenses = figures.Expenses,
            DailyInventoryCost = figures.InventoryCost,
            DailyProfit = figures.Profit,
            TotalOrdersToday = _orders.Count(o => o.Status != "Cancelled" && DayOf(o.CreatedAt, offset) == today),
            PendingOrders = _orders.Count(o => o.Status == "Pending"),
            InProgressOrders = _orders.Count(o => o.Status == "InProgress"),
            CompletedOrdersToday = _orders.Count(o => o.Status == "Completed" && DayOf(o.PaidAt ?? o.UpdatedAt ?? o.CreatedAt, offset) == today),
            TodaySoldMenuTotal = soldLines.Sum(i => i.Quantity),
            SoldMenuReport = SoldMenuReport(today, soldLines),
            RecentOrders = GetOrders().Take(10).ToList(),
            TodayCounterTotals = counterTotals,
        };
    }

    /// <summary>
    /// One row per item and price sold today: paid quantity, unit price, FOC quantity and total,
    /// then a total row whose first cell is empty (the printer shows it in bold).
    /// </summary>
    private static SoldMenuReportModel SoldMenuReport(DateTime day, List<OrderItemModel> lines)
    {
        static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        static string Count(int value) => value.ToString(CultureInfo.InvariantCulture);
        var rows = lines
            .GroupBy(i => (i.MenuItemId, i.MenuItemName, i.UnitPrice))
            .OrderBy(g => g.Key.MenuItemName).ThenBy(g => g.Key.UnitPrice)
            .Select(g => new List<string>
            {
                Count(g.Key.MenuItemId), g.Key.MenuItemName,
                Count(g.Where(i => !i.IsFoc).Sum(i => i.Quantity)), Money(g.Key.UnitPrice),
                Count(g.Where(i => i.IsFoc).Sum(i => i.Quantity)), Money(g.Sum(i => i.Subtotal)),
            })
            .ToList();
        rows.Add(["", "Total", Count(lines.Where(i => !i.IsFoc).Sum(i => i.Quantity)), "",
            Count(lines.Where(i => i.IsFoc).Sum(i => i.Quantity)), Money(lines.Sum(i => i.Subtotal))]);
        return new SoldMenuReportModel
        {
            Date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Columns = ["Item ID", "Menu item", "Quantity", "Sold price", "FOC", "Total"],
            Rows = rows,
        };
    }
}
