namespace RestaurantManagement.Shared.Models;

/// <summary>
/// A request waiting for a manager: Type "NewOrder" for a placed order, "Checkout" for a bill.
/// </summary>
public class OrderNotificationModel
{
    public int      Id          { get; set; }
    public string   Type        { get; set; } = string.Empty;
    public int      OrderId     { get; set; }
    public int      TableNumber { get; set; }
    public bool     IsTakeaway  { get; set; }
    public string   StaffName   { get; set; } = string.Empty;
    public DateTime CreatedAt   { get; set; }
    public decimal  TotalAmount { get; set; }
    public string   Notes       { get; set; } = string.Empty;
    public List<OrderItemModel> Items { get; set; } = [];
}

/// <summary>
/// Error body of the API; Details.Id names the order an upload already created.
/// </summary>
public class ApiErrorModel
{
    public string Message { get; set; } = string.Empty;
    public ApiErrorDetailsModel? Details { get; set; }
}

public class ApiErrorDetailsModel
{
    public int Id { get; set; }
}
