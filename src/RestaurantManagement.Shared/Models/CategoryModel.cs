/*
 * Holds a category row keyed by Id for SQLite storage, with its menu item count, and a name-only
 * shape for creating one.
 */
using SQLite;

namespace RestaurantManagement.Shared.Models;

public class CategoryModel
{
    [PrimaryKey]
    public int       Id             { get; set; }
    public string    Name           { get; set; } = string.Empty;
    public int       MenuItemCount  { get; set; }
}

public class CreateCategoryModel
{
    public string Name { get; set; } = string.Empty;
}
