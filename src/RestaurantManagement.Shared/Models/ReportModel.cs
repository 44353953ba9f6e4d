/*
 * Defines reporting shapes: a dashboard summary, per-counter and per-item sales for today,
 * inventory items with their create and edit input, daily sales, top items, waiter figures, and a
 * sold-menu table. Almost every member is a stored value. The only logic is LocalLastUpdated,
 * IsLowStock and the sold-menu table's CSV rendering. ToCsv writes a short preamble, then the
 * column header and the data rows, quoting cells where CSV requires it.
 */
namespace RestaurantManagement.Shared.Models;

/// <summary>
/// Every value is a plain stored property; DailyProfit is not computed here from DailyRevenue,
/// DailyExpenses and DailyInventoryCost.
/// </summary>
public class DashboardModel
{
    public int TotalActiveOrders { get; set; }
    public int AvailableTables   { get; set; }
    public int OccupiedTables    { get; set; }
    public int TotalTables       { get; set; }
    public decimal DailyRevenue { get; set; }
    public decimal DailyExpenses { get; set; }
    public decimal DailyInventoryCost { get; set; }
    public decimal DailyProfit { get; set; }
    public int TotalOrdersToday  { get; set; }
    public int PendingOrders     { get; set; }
    public int InProgressOrders  { get; set; }
    public int CompletedOrdersToday { get; set; }
    public int TodaySoldMenuTotal { get; set; }
    /// <summary>
    /// Nullable, unlike the two lists below, which start empty.
    /// </summary>
    public SoldMenuReportModel? SoldMenuReport { get; set; }
    public List<OrderModel>  RecentOrders { get; set; } = [];

    public List<TodayCounterTotalModel> TodayCounterTotals { get; set; } = [];
}

/// <summary>
/// Quantity and Sales are stored next to Items and are not summed from them in this class.
/// </summary>
public class TodayCounterTotalModel
{
    public string CounterName { get; set; } = string.Empty;

    public int Quantity { get; set; }

    public decimal Sales { get; set; }

    public List<TodaySoldMenuItemModel> Items { get; set; } = [];
}

public class InventoryItemModel
{
    public int     Id              { get; set; }
    public string  Name            { get; set; } = string.Empty;
    public decimal Quantity        { get; set; }
    public string  Unit            { get; set; } = string.Empty;
    public decimal MinimumQuantity { get; set; }
    public decimal CostPrice { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public bool ShowOnMenu { get; set; }
    public decimal SellingPrice { get; set; }
    /// <summary>
    /// Nullable so an item can belong to no menu category; MenuCategoryName is a separate string
    /// that nothing here keeps in step with it.
    /// </summary>
    public int? MenuCategoryId { get; set; }

    public string MenuCategoryName { get; set; } = string.Empty;

    public string ImageUrl { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    /// <summary>LastUpdated, which the API sends in UTC, in this machine's time for list displays.</summary>
    public DateTime LocalLastUpdated => LastUpdated.ToLocalTime();
    /// <summary>
    /// Stock equal to the minimum already counts as low: Quantity 5 with MinimumQuantity 5 gives
    /// true, and 5.5 gives false.
    /// </summary>
    public bool IsLowStock         => Quantity <= MinimumQuantity;
}

/// <summary>
/// Profit is stored as given, not derived here from TotalAmount, Expenses and InventoryCost.
/// </summary>
public class DailySalesModel
{
    public DateTime Date { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal Expenses { get; set; }
    public decimal InventoryCost { get; set; }
    public decimal Profit { get; set; }
    public int     OrderCount  { get; set; }
}

public class TopItemModel
{
    public string  ItemName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal Revenue { get; set; }
    public decimal InventoryCost { get; set; }
    public decimal Profit { get; set; }
}

public class WaiterKpiModel
{
    public int     WaiterId     { get; set; }
    public string  WaiterName   { get; set; } = string.Empty;
    public int     OrdersServed { get; set; }
    public int     TablesServed { get; set; }
    public decimal Revenue      { get; set; }
}

/// <summary>
/// Create and edit share this model; ExpectedQuantity is the stock the editor saw, null on create.
/// </summary>
public class UpdateInventoryModel
{
    public decimal? ExpectedQuantity { get; set; }
    public string  Name            { get; set; } = string.Empty;
    public decimal Quantity        { get; set; }
    public string  Unit            { get; set; } = string.Empty;
    public decimal MinimumQuantity { get; set; }
    public decimal CostPrice       { get; set; }
    public string  Barcode         { get; set; } = string.Empty;
    public bool    ShowOnMenu      { get; set; }
    public decimal SellingPrice    { get; set; }
    public int?    MenuCategoryId  { get; set; }
    public string  ImageUrl        { get; set; } = string.Empty;
}

/// <summary>
/// One menu item's sales over today's business day.
/// </summary>
public class DailyMenuTotalModel
{
    public string  MenuItemName { get; set; } = string.Empty;
    public int     Quantity     { get; set; }
    public decimal TotalAmount  { get; set; }
}

/// <summary>
/// Same shape as DailyMenuTotalModel but with Sales in place of TotalAmount; TodayCounterTotalModel
/// holds a list of these.
/// </summary>
public class TodaySoldMenuItemModel
{
    public string  MenuItemName { get; set; } = string.Empty;
    public int     Quantity     { get; set; }
    public decimal Sales        { get; set; }
}

/// <summary>
/// A printable table of the menu items sold on Date: one header row in Columns, cells in Rows.
/// </summary>
public class SoldMenuReportModel
{
    /// <summary>
    /// Kept as text, not a DateTime, and written into the CSV exactly as stored.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = [];
    /// <summary>
    /// Each inner list is one row; its length is not checked against Columns.
    /// </summary>
    public List<List<string>> Rows { get; set; } = [];

    /// <summary>
    /// The shop, date and currency come first, then the columns and rows; cells holding a comma,
    /// quote or line break are quoted.
    /// </summary>
    public string ToCsv(string shopName, string currency)
    {
        // A cell is quoted only if it holds a comma, quote, CR or LF, with inner quotes doubled:
        // say "hi" becomes "say ""hi""", and 12.50 stays as is.
        static string Cell(string value) =>
            value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        // The preamble has three lines of one or two cells each: shop "Cafe" and currency "$" give
        // Cafe, then Date followed by the Date text, then Currency,$, and then the column header.
        var lines = new List<IEnumerable<string>> { new[] { shopName }, new[] { "Date", Date }, new[] { "Currency", currency }, Columns };
        lines.AddRange(Rows);
        // Lines are joined with CRLF and one more CRLF is appended, so the last line is terminated
        // too; with no rows the output is still the four preamble and header lines.
        return string.Join("\r\n", lines.Select(line => string.Join(",", line.Select(Cell)))) + "\r\n";
    }
}
