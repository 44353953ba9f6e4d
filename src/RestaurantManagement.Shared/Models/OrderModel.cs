/*
 * Defines the order shapes the app reads and sends: a full order with its items and expenses, and
 * request bodies for creating orders, checkout, status, table and item changes, and expenses.
 * Properties marked Ignore are display values computed from other fields and are not SQLite
 * columns. CreateOrderModel lines carry only a menu item id, quantity, IsFoc flag and
 * instructions, with no price or subtotal. The money fields of an order are plain stored values,
 * and nothing here combines them into TotalAmount.
 */
using SQLite;

namespace RestaurantManagement.Shared.Models;

public class OrderModel
{
    public int        Id           { get; set; }
    /// <summary>
    /// Null is allowed here, while TableNumber always holds a number; DisplayLocation reads
    /// TableNumber and TableName, never TableId.
    /// </summary>
    public int?       TableId      { get; set; }
    public int        TableNumber  { get; set; }
    public string     TableName    { get; set; } = string.Empty;
    /// <summary>Paid · Preparing etc.</summary>
    [Ignore]
    public string PaymentDisplayStatus =>
        PaidAt.HasValue ? "Paid · " + Status : Status;

    /// <summary>
    /// A non-null value is what PaymentDisplayStatus treats as paid: Status "Preparing" with PaidAt
    /// set shows "Paid · Preparing", and without it shows just "Preparing".
    /// </summary>
    public DateTime? PaidAt { get; set; }

    /// <summary>True when order is takeaway or delivery (no dine-in table).</summary>
    public bool      IsTakeaway   { get; set; }

    /// <summary>"Table 1" or "Takeaway" for list displays.</summary>
    [Ignore]
    public string DisplayLocation =>
        IsTakeaway ? "Takeaway" :
        !string.IsNullOrWhiteSpace(TableName) ? TableName :
        $"Table {TableNumber}";
    public int?       WaiterId     { get; set; }
    public string     WaiterName   { get; set; } = string.Empty;
    public decimal    TotalAmount  { get; set; }
    public decimal    TableCharge  { get; set; }
    public decimal    ServiceCharge { get; set; }
    public decimal    DeliveryFee  { get; set; }
    public decimal    DiscountPercent { get; set; }
    /// <summary>
    /// Nullable here, so an order can carry no rate at all, as distinct from a rate of zero;
    /// SettingModel.TaxRate is never null.
    /// </summary>
    public decimal? TaxRate { get; set; }
    public string     Status       { get; set; } = string.Empty;
    /// <summary>
    /// Empty until set; CheckoutOrderModel.ExpectedRevision is the matching nullable string on
    /// checkout requests.
    /// </summary>
    public string Revision { get; set; } = "";
    public DateTime?  CancelledAt { get; set; }
    public int?       CancelledByStaffId { get; set; }
    public string     CancellationReason { get; set; } = string.Empty;
    public decimal   InventoryCost { get; set; }
    public DateTime   CreatedAt    { get; set; }
    /// <summary>CreatedAt, which the API sends in UTC, in this machine's time for list displays.</summary>
    [Ignore]
    public DateTime LocalCreatedAt => CreatedAt.ToLocalTime();
    public DateTime?  UpdatedAt    { get; set; }
    public string     Notes        { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list rather than null, so a new order can be enumerated straight away.
    /// </summary>
    public List<OrderItemModel> OrderItems { get; set; } = [];

    public List<OrderExpenseModel> Expenses { get; set; } = [];
}

/// <summary>
/// Subtotal and InventoryCost are stored, not derived from Quantity and UnitPrice, so
/// InvoiceLines.Combine sums them as given.
/// </summary>
public class OrderItemModel
{
    public int     Id                 { get; set; }
    public int     MenuItemId         { get; set; }
    public string  MenuItemName       { get; set; } = string.Empty;
    public int     Quantity           { get; set; }
    public bool IsFoc { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Subtotal { get; set; }
    public decimal InventoryCost { get; set; }
    /// <summary>
    /// Empty by default; InvoiceLines.Combine trims it and groups lines on the trimmed text.
    /// </summary>
    public string  SpecialInstructions { get; set; } = string.Empty;
}

public class CreateOrderModel
{
    public string? RequestId { get; set; }
    /// <summary>
    /// Local id of an order queued offline, so the server can spot a second upload of it.
    /// </summary>
    public string? ExternalOrderId { get; set; }
    public int?    TableId   { get; set; }
    public bool PayFirst { get; set; }
    /// <summary>Set when no table is assigned (takeaway / delivery).</summary>
    public bool   IsTakeaway { get; set; }
    public int?   WaiterId   { get; set; }
    public string Notes      { get; set; } = string.Empty;
    /// <summary>
    /// Optional; null leaves the create request with no checkout charges.
    /// </summary>
    public CheckoutOrderModel? Checkout { get; set; }

    /// <summary>
    /// Each line names a menu item by id only, with no name, price or subtotal.
    /// </summary>
    public List<CreateOrderItemModel> OrderItems { get; set; } = [];
}

public class CreateOrderItemModel
{
    public int    MenuItemId          { get; set; }
    public int    Quantity            { get; set; }
    public bool   IsFoc               { get; set; }
    public string SpecialInstructions { get; set; } = string.Empty;
}

/// <summary>
/// Carries the same charge fields as OrderModel plus an optional expected revision; a null TaxRate
/// is distinct from zero.
/// </summary>
public class CheckoutOrderModel
{
    public string? ExpectedRevision { get; set; }

    public decimal TableCharge { get; set; }

    public decimal ServiceCharge { get; set; }

    public decimal DeliveryFee { get; set; }

    public decimal DiscountPercent { get; set; }

    public decimal? TaxRate { get; set; }
}

public class UpdateOrderStatusModel
{
    public string Status { get; set; } = string.Empty;
}

public class ChangeOrderTableModel
{
    public int TableId { get; set; }
}

public class UpdateOrderItemModel
{
    /// <summary>
    /// Defaults to 1 rather than 0, so an instance whose quantity is never set still asks for one
    /// unit.
    /// </summary>
    public int    Quantity           { get; set; } = 1;
    public string SpecialInstructions { get; set; } = string.Empty;
}

// ── Order expenses ──────────────────────────────────────────────────────

public class OrderExpenseModel
{
    public int      Id        { get; set; }
    public string   Description { get; set; } = string.Empty;
    public decimal  Amount    { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateOrderExpenseModel
{
    public string  Description { get; set; } = string.Empty;
    public decimal Amount      { get; set; }
}
