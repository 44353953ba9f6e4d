/*
 * Runs a two-step sign-in. ConnectShopAsync turns the typed shop name into a shop id, stores it on
 * the SessionService singleton and loads the active staff; IsShopConnected becomes true only if at
 * least one is found. LoginAsync then checks the selected staff member's PIN through the data
 * service and rejects roles outside Admin, Manager, Cashier and Waiter. On success it stores the
 * user in the session, saves the shop id locally and raises OnLoginSuccess. The PIN is built by
 * keypad presses that append digits, and the Pin setter caps it at four characters.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Helpers;

namespace RestaurantManagement.WPF.ViewModels;

public class LoginViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    /// <summary>
    /// Supplies the last used shop id at construction and records it again after each successful
    /// login.
    /// </summary>
    private readonly LocalSettingsService _localSettingsService;
    private StaffModel? _selectedStaff;
    private bool _isLoading;
    private string _pin = string.Empty;
    private bool _isShopConnected;
    private string _shopName = string.Empty;
    private string _errorMessage = string.Empty;

    public ObservableCollection<StaffModel> StaffMembers { get; }
    
    public StaffModel? SelectedStaff 
    { 
        get => _selectedStaff;
        set => SetProperty(ref _selectedStaff, value);
    }

    public string ShopName 
    { 
        get => _shopName;
        set 
        {
            // ConnectCommand is enabled only for a non-blank shop name, so it is re-evaluated on
            // every change.
            SetProperty(ref _shopName, value);
            ConnectCommand.NotifyCanExecuteChanged();
        }
    }
    
    public string Pin 
    { 
        get => _pin;
        set 
        {
            // Values longer than four characters are dropped without notice; for example, pressing
            // 5 after "1234" leaves the PIN as "1234".
            if (value.Length <= 4)
            {
                SetProperty(ref _pin, value);
                LoginCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsShopConnected 
    { 
        get => _isShopConnected;
        set => SetProperty(ref _isShopConnected, value);
    }

    public string ErrorMessage 
    { 
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public ICommand ConnectCommand { get; }
    public ICommand LoginCommand { get; }
    public ICommand KeypadCommand { get; }
    public ICommand ClearCommand { get; }

    public event Action? OnLoginSuccess;

    public LoginViewModel(IDataService dataService)
    {
        _dataService = dataService;
        _localSettingsService = new LocalSettingsService();
        // Writes the backing field rather than the property, so no change notification or command
        // re-evaluation runs during construction.
        _shopName = _localSettingsService.GetLastShopId();
        StaffMembers = new ObservableCollection<StaffModel>();

        ConnectCommand = new AsyncRelayCommand(async _ => await ConnectShopAsync(), _ => !string.IsNullOrWhiteSpace(ShopName));
        // Login is only offered once a staff member is selected and the PIN has exactly four
        // characters.
        LoginCommand = new AsyncRelayCommand(async _ => await LoginAsync(), _ => CanLogin());
        KeypadCommand = new RelayCommand(ExecuteKeypad);
        ClearCommand = new RelayCommand(_ => Pin = string.Empty);
    }

    private async Task ConnectShopAsync()
    {
        if (string.IsNullOrWhiteSpace(ShopName)) return;

        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            // Cleared first so that reconnecting does not add a second shop's staff to the list.
            StaffMembers.Clear();
            
            // Normalize shop ID (spaces become underscores)
            var shopId = ShopName.Trim().Replace(" ", "_");
            
            // Set shop ID for this session
            SessionService.Instance.CurrentShopId = shopId;
            
            // Staff are loaded only after the session shop id is set; for example "  Main Street "
            // becomes "Main_Street".
            await LoadStaffAsync();
            
            if (!StaffMembers.Any())
            {
                ErrorMessage = "Shop found, but no active staff members exist. Please create staff for this shop first.";
                SessionService.Instance.CurrentShopId = null; // Reset if no staff found
                return;
            }
            
            IsShopConnected = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Shop not found or unavailable: {ex.Message}";
            SessionService.Instance.CurrentShopId = null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Has no catch, so fetch failures propagate to ConnectShopAsync, which resets the session shop
    /// id. Its own finally already clears IsLoading before the caller finishes.
    /// </summary>
    private async Task LoadStaffAsync()
    {
        IsLoading = true;
        try
        {
            var staff = await _dataService.GetStaffAsync();
            
            // Filter only active staff
            foreach (var user in staff.Where(u => u.IsActive))
            {
                StaffMembers.Add(user);
            }
            
            if (StaffMembers.Any())
            {
                // Preselects the first active member, so a login only needs the PIN.
                SelectedStaff = StaffMembers.First();
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanLogin() => SelectedStaff != null && Pin.Length == 4;

    private async Task LoginAsync()
    {
        if (SelectedStaff == null) return;

        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var user = await _dataService.LoginAsync(SelectedStaff.Id, Pin);
            if (user != null)
            {
                // The role must match one of the four names exactly, including case. Any other
                // role ends the session, and CurrentUser is never set to it.
                if (user.Role is not ("Admin" or "Manager" or "Cashier" or "Waiter"))
                {
                    SessionService.Instance.Logout();
                    ErrorMessage = "This role has no supported workspace. Sign in as Admin, Manager, Cashier or Waiter.";
                    return;
                }

                SessionService.Instance.CurrentUser = user;
                if (!string.IsNullOrWhiteSpace(SessionService.Instance.CurrentShopId))
                {
                    // The shop id is saved only after a successful login, so a shop that was
                    // connected but never logged into is not remembered.
                    _localSettingsService.SaveLastShopId(SessionService.Instance.CurrentShopId);
                }
                OnLoginSuccess?.Invoke();
            }
            else
            {
                ErrorMessage = "Invalid PIN. Please try again.";
                // Clears the PIN so it can be typed again; the setter also re-evaluates
                // LoginCommand.
                Pin = string.Empty;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Login failed: {ex.Message}";
            Pin = string.Empty;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ExecuteKeypad(object? parameter)
    {
        // Each button passes its digit as a string, which is appended to the PIN; parameters of
        // any other type are ignored.
        if (parameter is string num)
        {
            Pin += num;
        }
    }
}

public static class AsyncRelayCommandExtensions
{
    public static void NotifyCanExecuteChanged(this ICommand command)
    {
    }
}
