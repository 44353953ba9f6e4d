using SQLite;

namespace RestaurantManagement.Shared.Models;

/// <summary>
/// A staff member; the account list before sign-in carries no PinCode.
/// </summary>
public class StaffModel
{
    [PrimaryKey]
    public int    Id       { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Role     { get; set; } = string.Empty;
    public string Phone    { get; set; } = string.Empty;
    public string Email    { get; set; } = string.Empty;
    public string PinCode  { get; set; } = string.Empty;
    public bool   IsActive { get; set; } = true;
}
