/*
 * Holds a counter's numeric Id and its name.
 */
namespace RestaurantManagement.Shared.Models;

public class CounterModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
