/*
 * Builds a new order from a saved order and only the items being submitted, so the result carries
 * those items rather than the saved order's full item list.
 */
namespace RestaurantManagement.Shared.Models;

public static class KitchenSubmission
{
    public static OrderModel Create(
        OrderModel savedOrder,
        IEnumerable<OrderItemModel> submittedItems,
        string? notes)
    {
        // Only the id, table, waiter and takeaway fields come from savedOrder, and CreatedAt
        // becomes the current UTC time. Totals and status stay at their defaults. Each item is
        // copied field by field without its Id or InventoryCost.
        return new OrderModel
        {
            // Preserve the database identifier.
            Id = savedOrder.Id,
            TableNumber = savedOrder.TableNumber,
            TableName = savedOrder.TableName,
            IsTakeaway = savedOrder.IsTakeaway,
            WaiterName = savedOrder.WaiterName,
            CreatedAt = DateTime.UtcNow,
            Notes = notes!,
            OrderItems = submittedItems
                .Select(item => new OrderItemModel
                {
                    MenuItemId = item.MenuItemId,
                    MenuItemName = item.MenuItemName,
                    Quantity = item.Quantity,
                    IsFoc = item.IsFoc,
                    UnitPrice = item.UnitPrice,
                    Subtotal = item.Subtotal,
                    SpecialInstructions = item.SpecialInstructions,
                })
                .ToList(),
        };
    }
}
