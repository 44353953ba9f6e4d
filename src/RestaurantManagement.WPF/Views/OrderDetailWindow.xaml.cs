/*
 * Shows one order in a dialog and lets the user add, update or remove its meals, with the window
 * as its own binding source. Once loaded, it fetches the menu and keeps only the available items.
 * Each edit button first checks that something is selected, then hands a data-service call to
 * ReplaceOrderAsync. That method swaps in the order the service returns, clears the selected row
 * and redraws the grid, or reports the failure through ErrorMessage. Property setters go through
 * SetProperty, so bindings are notified only when a value really changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.Views;

public partial class OrderDetailWindow : Window, INotifyPropertyChanged
{
    private readonly IDataService _dataService;
    private OrderModel _order;
    private OrderItemModel? _selectedOrderItem;
    private MenuItemModel? _selectedMenuItem;
    private string _selectedInstructions = string.Empty;
    private int _selectedQuantity = 1;
    private int _newMealQuantity = 1;
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Bindings read from this window itself; the menu list starts empty and is filled only after
    /// the Loaded event fires.
    /// </summary>
    public OrderDetailWindow(OrderModel order, IDataService dataService)
    {
        InitializeComponent();
        _order = order;
        _dataService = dataService;
        MenuItems = new List<MenuItemModel>();
        DataContext = this;
        Loaded += async (_, _) => await LoadMenuAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public OrderModel Order
    {
        get => _order;
        set => SetProperty(ref _order, value);
    }

    public List<MenuItemModel> MenuItems { get; private set; }

    public OrderItemModel? SelectedOrderItem
    {
        get => _selectedOrderItem;
        set
        {
            // The edit fields are copied from a row only when the selection really changes to a
            // non-null row; clearing the selection leaves the last quantity and instructions in
            // place.
            if (SetProperty(ref _selectedOrderItem, value) && value is not null)
            {
                SelectedQuantity = value.Quantity;
                SelectedInstructions = value.SpecialInstructions;
            }
        }
    }

    public MenuItemModel? SelectedMenuItem
    {
        get => _selectedMenuItem;
        set => SetProperty(ref _selectedMenuItem, value);
    }

    public int SelectedQuantity
    {
        get => _selectedQuantity;
        set => SetProperty(ref _selectedQuantity, value);
    }

    public string SelectedInstructions
    {
        get => _selectedInstructions;
        set => SetProperty(ref _selectedInstructions, value);
    }

    public int NewMealQuantity
    {
        get => _newMealQuantity;
        set => SetProperty(ref _newMealQuantity, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    private async Task LoadMenuAsync()
    {
        try
        {
            var menu = await _dataService.GetMenuItemsAsync();
            // MenuItems is replaced rather than changed in place, so its change is raised by hand
            // below; SelectedMenuItem becomes null when no item is available.
            MenuItems = menu.Where(i => i.IsAvailable).ToList();
            SelectedMenuItem = MenuItems.FirstOrDefault();
            OnPropertyChanged(nameof(MenuItems));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load menu: {ex.Message}";
        }
    }

    private async void AddMeal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedMenuItem is null)
        {
            ErrorMessage = "Select a meal to add.";
            return;
        }

        // Quantities below 1 are raised to 1, so entering 0 or -3 adds a single meal.
        await ReplaceOrderAsync(() => _dataService.AddOrderItemAsync(Order.Id, new CreateOrderItemModel
        {
            MenuItemId = SelectedMenuItem.Id,
            Quantity = Math.Max(1, NewMealQuantity)
        }));

        // This reset runs even when the add failed, because ReplaceOrderAsync handles its own
        // errors and does not throw.
        NewMealQuantity = 1;
    }

    private async void UpdateMeal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedOrderItem is null)
        {
            ErrorMessage = "Select a meal to update.";
            return;
        }

        await ReplaceOrderAsync(() => _dataService.UpdateOrderItemAsync(Order.Id, SelectedOrderItem.Id, new UpdateOrderItemModel
        {
            Quantity = Math.Max(1, SelectedQuantity),
            SpecialInstructions = SelectedInstructions
        }));
    }

    private async void RemoveMeal_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedOrderItem is null)
        {
            ErrorMessage = "Select a meal to remove.";
            return;
        }

        await ReplaceOrderAsync(() => _dataService.DeleteOrderItemAsync(Order.Id, SelectedOrderItem.Id));
    }

    /// <summary>
    /// The action must return the whole updated order; a null result or an exception sets
    /// ErrorMessage and leaves Order as it was.
    /// </summary>
    private async Task ReplaceOrderAsync(Func<Task<OrderModel?>> action)
    {
        try
        {
            ErrorMessage = string.Empty;
            var updatedOrder = await action();
            if (updatedOrder is null)
            {
                ErrorMessage = "Order update failed.";
                return;
            }

            Order = updatedOrder;
            // Clearing the selection means the user must pick a row again before the next Update
            // or Remove.
            SelectedOrderItem = null;
            // Forces the items grid to re-read its rows after the order has been swapped.
            ItemsGrid.Items.Refresh();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Order update failed: {ex.Message}";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown as a dialog closes it and reports true to the
        // caller.
        DialogResult = true;
    }

    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false for an equal value raises no event and tells callers such as the
        // SelectedOrderItem setter that nothing changed.
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
