namespace RestaurantManagement.Shared.Models;

/// <summary>
/// A running cost of the shop, as opposed to an expense charged on one order.
/// </summary>
public class ShopExpenseModel
{
    public int      Id          { get; set; }
    public string   Description { get; set; } = string.Empty;
    public string   Category    { get; set; } = string.Empty;
    public decimal  Amount      { get; set; }
    public DateTime ExpenseDate { get; set; }
    public string   Notes       { get; set; } = string.Empty;
}

public class CreateShopExpenseModel
{
    public string   Description { get; set; } = string.Empty;
    public string   Category    { get; set; } = string.Empty;
    public decimal  Amount      { get; set; }
    public DateTime ExpenseDate { get; set; }
    public string   Notes       { get; set; } = string.Empty;
}
