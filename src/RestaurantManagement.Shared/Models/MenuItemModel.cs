using SQLite;

namespace RestaurantManagement.Shared.Models;

/// <summary>
/// IsCached is set only on rows read back from the local cache.
/// </summary>
public class MenuItemModel
{
    [PrimaryKey]
    public int     Id          { get; set; }
    public string  Name        { get; set; } = string.Empty;
    public string  Description { get; set; } = string.Empty;
    public decimal Price       { get; set; }
    public bool    IsAvailable { get; set; } = true;
    public string  ImageUrl    { get; set; } = string.Empty;
    public int     CategoryId  { get; set; }
    public string  CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the dish goes to no particular counter.
    /// </summary>
    public int?    CounterId   { get; set; }
    public string  Barcode     { get; set; } = string.Empty;
    public bool    IsCached    { get; set; }

    /// <summary>
    /// The recipe; not kept in the local cache.
    /// </summary>
    [Ignore]
    public List<SaveMenuItemIngredientModel> Ingredients { get; set; } = [];
}

public class CreateMenuItemModel
{
    public string  Name        { get; set; } = string.Empty;
    public string  Description { get; set; } = string.Empty;
    public decimal Price       { get; set; }
    public bool    IsAvailable { get; set; } = true;
    public int     CategoryId  { get; set; }
    public int?    CounterId   { get; set; }
    public string  ImageUrl    { get; set; } = string.Empty;
    public List<SaveMenuItemIngredientModel> Ingredients { get; set; } = [];
}

public class SaveMenuItemIngredientModel
{
    public int     InventoryItemId { get; set; }
    public decimal Quantity        { get; set; }
    public string  Unit            { get; set; } = string.Empty;
}
