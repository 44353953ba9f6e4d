/*
 * Merges order items into invoice lines. Items that share menu item, name, unit price, IsFoc flag
 * and trimmed notes collapse into one line whose quantity, subtotal and inventory cost are sums.
 */
namespace RestaurantManagement.Shared.Models;

public static class InvoiceLines
{
    public static List<OrderItemModel> Combine(IEnumerable<OrderItemModel> items)
    {
        // Null notes count as empty and notes are trimmed, so items of MenuItemId 5 at 2.00 with
        // quantities 1 and 2, subtotals 2.00 and 4.00, and notes "no ice " and "no ice" become one
        // line of quantity 3 and subtotal 6.00; Id is not copied and stays 0.
        return items
            .GroupBy(i => new
            {
                i.MenuItemId,
                i.MenuItemName,
                i.UnitPrice,
                i.IsFoc,
                Notes = i.SpecialInstructions?.Trim() ?? "",
            })
            .Select(g => new OrderItemModel
            {
                MenuItemId = g.Key.MenuItemId,
                MenuItemName = g.Key.MenuItemName,
                UnitPrice = g.Key.UnitPrice,
                IsFoc = g.Key.IsFoc,
                SpecialInstructions = g.Key.Notes,
                Quantity = g.Sum(i => i.Quantity),
                Subtotal = g.Sum(i => i.Subtotal),
                InventoryCost = g.Sum(i => i.InventoryCost),
            })
            .ToList();
    }
}
