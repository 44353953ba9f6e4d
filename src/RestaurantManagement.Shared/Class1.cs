/*
 * Declares an empty public class with no members in the shared namespace.
 */
namespace RestaurantManagement.Shared;

public class Class1
{
}
