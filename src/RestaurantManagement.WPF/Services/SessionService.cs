/*
 * Holds the signed-in staff member, access token and current shop id in one lazily created shared
 * instance that other services read and write. Logout clears the user and token but keeps the shop
 * id; ClearSession clears all three.
 */
using RS = RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public class SessionService
{
    private static SessionService? _instance;
    public static SessionService Instance => _instance ??= new SessionService();

    private RS.StaffModel? _currentUser;
    private string? _currentShopId;

    public string? AccessToken { get; set; }
    public RS.StaffModel? CurrentUser { get => _currentUser; set => _currentUser = value; }
    public string? CurrentShopId { get => _currentShopId; set => _currentShopId = value; }
    public bool IsLoggedIn => _currentUser != null;

    public void Logout() { _currentUser = null; AccessToken = null; }
    public void ClearSession() { _currentUser = null; AccessToken = null; _currentShopId = null; }
}
