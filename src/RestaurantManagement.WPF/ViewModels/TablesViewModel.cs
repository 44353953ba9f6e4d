/*
 * Backs the tables screen: it loads floors and tables through IDataService, groups the tables by
 * floor, and lets staff add, rename, move and delete tables and floors. Opening a table loads the
 * available menu, the categories and that table's open orders. Menu items are then collected
 * locally in OrderItemEntries until PlaceOrderAsync sends them as one order, optionally taking
 * payment first and printing kitchen tickets. Existing orders can be advanced, moved to a free
 * table, checked out through PrintDialogWindow, or released once all are paid. Most server calls
 * follow the same shape: clear messages, call the service, refill the bound collections on the UI
 * dispatcher, then reload the table list so statuses stay current, with most failures shown as
 * ErrorMessage text.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Views;

namespace RestaurantManagement.WPF.ViewModels;

public class TablesViewModel : RestaurantManagement.Shared.BaseViewModel
{
    /// <summary>
    /// All loads, saves and checkouts in this view model go through this service.
    /// </summary>
    private readonly IDataService _dataService;
    /// <summary>
    /// Created by the constructor, not injected; used only to build and print kitchen tickets after
    /// an order is placed.
    /// </summary>
    private readonly ReceiptService _receiptService;
    private TableModel? _selectedTable;
    private bool _isLoading;
    /// <summary>
    /// Set only by OpenTableDetailAsync around its fetch; unlike IsLoading, no command in this
    /// class checks it in CanExecute.
    /// </summary>
    private bool _isOpeningTable;
    private string _errorMessage = string.Empty;
    private bool _isAddingTable;
    private int _newTableNumber;
    /// <summary>
    /// Default capacity 4; AddTableAsync puts it back to 4 after each successful add.
    /// </summary>
    private int _newTableCapacity = 4;
    private bool _isTableDetailOpen;
    private string _orderNotes = string.Empty;
    private string _successMessage = string.Empty;
    /// <summary>
    /// Null means no category filter; see ApplyFilter.
    /// </summary>
    private int? _selectedCategoryId;
    private string _searchText = string.Empty;
    private decimal _orderTotal;
    private string _newFloorName = string.Empty;
    private bool _isAddingFloor;
    private int _newTableFloorId;
    private bool _isChangeTablePanelOpen;
    /// <summary>
    /// Change-table panel state, filled by ShowChangeTableAsync and emptied by
    /// CloseChangeTablePanel.
    /// </summary>
    private OrderModel? _orderToMove;
    private TableModel? _selectedDestinationTable;
    /// <summary>
    /// When true, PlaceOrderAsync collects payment in a dialog before the order is created;
    /// ClearOrder leaves it unchanged, so it carries over to the next order.
    /// </summary>
    private bool _payFirst;

    /// <summary>
    /// Every collection is created once here and afterwards only cleared and refilled, so bindings
    /// to them stay valid. The two CollectionChanged handlers are needed because
    /// CanReleasePaidTable and the release command's CanExecute read these collections, and a
    /// collection change raises no property change of its own; without them the release button
    /// would not update when orders or entries change. The final LoadTablesAsync is not awaited and
    /// catches its own exceptions into ErrorMessage.
    /// </summary>
    public TablesViewModel(IDataService dataService)
    {
        _dataService = dataService;
        _receiptService = new ReceiptService();
        Tables = new ObservableCollection<TableModel>();
        TableOrders = new ObservableCollection<OrderModel>();
        MenuItems = new ObservableCollection<MenuItemModel>();
        FilteredMenuItems = new ObservableCollection<MenuItemModel>();
        Categories = new ObservableCollection<CategoryModel>();
        OrderItemEntries = new ObservableCollection<OrderItemEntry>();
        Floors = new ObservableCollection<FloorModel>();
        FloorGroups = new ObservableCollection<FloorTablesGroup>();
        AvailableDestinationTables = new ObservableCollection<TableModel>();
        TableOrders.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanReleasePaidTable));
            CommandManager.InvalidateRequerySuggested();
        };
        OrderItemEntries.CollectionChanged += (_, _) => CommandManager.InvalidateRequerySuggested();
        // Enabled only with a selected table, no load running, no unsent menu entries, and every
        // open order paid and in a kitchen or served state.
        ReleasePaidTableCommand = new AsyncRelayCommand(
            async _ => await ReleasePaidTableAsync(),
            _ => CanReleasePaidTable && SelectedTable is not null &&
                 !IsLoading && OrderItemEntries.Count == 0);
        RefreshCommand = new AsyncRelayCommand(async _ => await LoadTablesAsync());
        // The editor returns a name and floor id, or null when cancelled; only a non-null result
        // is saved.
        EditTableCommand = new AsyncRelayCommand(async p =>
        {
            if (p is not TableModel table) return;
            var result = RestaurantManagement.WPF.Views.TablesView.ShowLocationEditor(
                "Edit table", table.DisplayName, Floors, table.FloorId);
            if (result is not null)
                await EditTableAsync(table, result.Value.name, result.Value.floorId);
        });
        EditFloorCommand = new AsyncRelayCommand(async p =>
        {
            if (p is not FloorTablesGroup floor) return;
            // Passing null instead of Floors, and ignoring the returned floorId, limits this edit
            // to the floor's name.
            var result = RestaurantManagement.WPF.Views.TablesView.ShowLocationEditor(
                "Edit floor", floor.FloorName, null);
            if (result is not null)
                await EditFloorAsync(floor, result.Value.name);
        });
        DeleteFloorCommand = new AsyncRelayCommand(async p =>
        { if (p is FloorTablesGroup floor) await DeleteFloorAsync(floor); });
        DeleteTableCommand = new AsyncRelayCommand(DeleteTableAsync);
        AddTableCommand = new AsyncRelayCommand(async _ => await AddTableAsync());
        // Preselects the first floor so a new table has a floor id; with no floors,
        // NewTableFloorId keeps its last value, which starts at 0.
        ShowAddTableCommand = new RelayCommand(_ =>
        {
            IsAddingTable = true;
            if (Floors.Any()) NewTableFloorId = Floors.First().Id;
        });
        CancelAddTableCommand = new RelayCommand(_ => IsAddingTable = false);
        OpenTableDetailCommand = new AsyncRelayCommand(async p => await OpenTableDetailAsync(p));
        BackToTablesCommand = new RelayCommand(_ => CloseTableDetail());
        AddMenuItemToOrderCommand = new RelayCommand(AddMenuItemToOrder);
        // Scanning adds to the open table's pending entries, so it is enabled only while a detail
        // view is open and nothing is loading.
        ScanBarcodeCommand = new RelayCommand(_ => ScanBarcode(),
            _ => IsTableDetailOpen && !IsLoading);
        RemoveItemFromOrderCommand = new RelayCommand(RemoveItemFromOrder);
        IncreaseQuantityCommand = new RelayCommand(IncreaseQuantity);
        DecreaseQuantityCommand = new RelayCommand(DecreaseQuantity);
        PlaceOrderCommand = new AsyncRelayCommand(async _ => await PlaceOrderAsync());
        ClearOrderCommand = new RelayCommand(_ => ClearOrder());
        FilterByCategoryCommand = new RelayCommand(FilterByCategory);
        ShowAllCategoriesCommand = new RelayCommand(_ => ShowAllCategories());
        UpdateOrderStatusCommand = new AsyncRelayCommand(async p => await UpdateOrderStatusAsync(p));
        // Both checkout commands are disabled for an order already marked Cancelled;
        // OpenPrintDialogAsync checks again after refreshing the order from the server.
        CheckOutAndPrintCommand = new AsyncRelayCommand(async p => await CheckOutAndPrintAsync(p),
            p => p is OrderModel { Status: not "Cancelled" });
        OpenPrintDialogCommand = new AsyncRelayCommand(async p => await OpenPrintDialogAsync(p),
            p => p is OrderModel { Status: not "Cancelled" });
        AddFloorCommand = new AsyncRelayCommand(async _ => await AddFloorAsync());
        ShowAddFloorCommand = new RelayCommand(_ => IsAddingFloor = true);
        CancelAddFloorCommand = new RelayCommand(_ => IsAddingFloor = false);
        ShowChangeTableCommand = new AsyncRelayCommand(async p => await ShowChangeTableAsync(p));
        ConfirmChangeTableCommand = new AsyncRelayCommand(async _ => await ChangeTableAsync());
        CancelChangeTableCommand = new RelayCommand(_ => CloseChangeTablePanel());
        // Fire-and-forget initial load; the constructor returns before any data arrives.
        _ = LoadTablesAsync();
    }

public bool CanReleasePaidTable
{
    // False for a table with no open orders. Example: two paid orders, one Served and one Ready,
    // give true; adding a Pending order, or a Served order without PaidAt, makes it false. Status
    // strings are compared case-sensitively.
    get => TableOrders.Count > 0 && TableOrders.All(order =>
        order.PaidAt.HasValue &&
        (order.Status == "InProgress" || order.Status == "Ready" || order.Status == "Served"));
}

public System.Windows.Input.ICommand ReleasePaidTableCommand { get; }

/// <summary>
/// Frees a table whose open orders are all paid, without another checkout. The guard repeats the
/// CanExecute test, so a direct call is refused the same way. After the server confirms, local
/// detail state is torn down before the table list is reloaded, and the success text is set last so
/// it describes the finished release.
/// </summary>
private async Task ReleasePaidTableAsync()
{
    var table = SelectedTable;
    if (table is null || !CanReleasePaidTable || OrderItemEntries.Count > 0) return;

    var answer = System.Windows.MessageBox.Show(
        $"Has the customer left Table {table.TableNumber}?\n\nAll orders are paid. Make this table available without another payment or print?",
        "Release table",
        System.Windows.MessageBoxButton.YesNo,
        System.Windows.MessageBoxImage.Question);
    if (answer != System.Windows.MessageBoxResult.Yes) return;

    ErrorMessage = string.Empty;
    IsLoading = true;
    try
    {
        var updatedTable = await _dataService.ReleasePaidTableAsync(table.Id);
        // A null reply is turned into an exception so it reaches the catch and shows as an error
        // rather than passing as a release.
        if (updatedTable is null)
            throw new InvalidOperationException("The server did not confirm the table release.");

        // Clearing TableOrders also makes CanReleasePaidTable false through the constructor's
        // handler.
        TableOrders.Clear();
        IsTableDetailOpen = false;
        SelectedTable = null;
        CloseChangeTablePanel();
        await LoadTablesAsync();
        SuccessMessage = $"Table {table.TableNumber} is available again.";
    }
    catch (Exception ex)
    {
        ErrorMessage = "Could not release table: " + ex.Message;
    }
    finally
    {
        IsLoading = false;
        // IsLoading feeds CanExecute checks, so commands are re-queried once it drops.
        CommandManager.InvalidateRequerySuggested();
    }
}

    /// <summary>
    /// The table's current number and capacity are sent back unchanged alongside the edited name
    /// and floor, so the update carries every field and only name and floor differ. On failure
    /// nothing is reloaded and the error is shown.
    /// </summary>
    public async Task EditTableAsync(TableModel table, string name, int floorId)
    {
        try
        {
            await _dataService.UpdateTableAsync(table.Id, new UpdateTableModel
            {
                Name = name, FloorId = floorId,
                TableNumber = table.TableNumber, Capacity = table.Capacity
            });
            await LoadTablesAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not update table: " + ex.Message; }
    }

    /// <summary>
    /// Only Name is set on the FloorModel; the floor id travels as the separate argument.
    /// </summary>
    public async Task EditFloorAsync(FloorTablesGroup floor, string name)
    {
        try
        {
            await _dataService.UpdateFloorAsync(floor.FloorId, new FloorModel { Name = name });
            await LoadTablesAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not update floor: " + ex.Message; }
    }

    public async Task DeleteFloorAsync(FloorTablesGroup floor)
    {
        // Checks the locally grouped tables, so the refusal reflects the list as last loaded, not
        // a fresh server count.
        if (floor.Tables.Count > 0)
        { ErrorMessage = "Move or delete this floor's tables before deleting the floor."; return; }
        if (System.Windows.MessageBox.Show($"Delete floor '{floor.FloorName}'?", "Delete floor",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await _dataService.DeleteFloorAsync(floor.FloorId);
            await LoadTablesAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not delete floor: " + ex.Message; }
    }

    public ICommand EditTableCommand { get; }
    public ICommand EditFloorCommand { get; }
    public ICommand DeleteFloorCommand { get; }
    public ICommand DeleteTableCommand { get; }

    private async Task DeleteTableAsync(object? parameter)
    {
        if (parameter is not TableModel table) return;
        // Either condition blocks deletion: status Occupied, or an ActiveOrderCount above zero
        // even when the status says otherwise.
        if (table.Status == "Occupied" || table.ActiveOrderCount > 0)
        {
            ErrorMessage = "Occupied tables cannot be deleted. Finish service or move the active orders first.";
            return;
        }
        if (System.Windows.MessageBox.Show(
            $"Delete table {table.TableNumber}? Past orders will remain in history.",
            "Delete table", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;
        try
        {
            await _dataService.DeleteTableAsync(table.Id);
            await LoadTablesAsync();
        }
        catch (Exception ex) { ErrorMessage = "Could not delete table: " + ex.Message; }
    }

    public bool PayFirst
    {
        get => _payFirst;
        set => SetProperty(ref _payFirst, value);
    }

    public ObservableCollection<TableModel> Tables { get; }
    public ObservableCollection<OrderModel> TableOrders { get; }
    public ObservableCollection<MenuItemModel> MenuItems { get; }
    public ObservableCollection<MenuItemModel> FilteredMenuItems { get; }
    public ObservableCollection<CategoryModel> Categories { get; }
    public ObservableCollection<OrderItemEntry> OrderItemEntries { get; }
    public ObservableCollection<FloorModel> Floors { get; }
    public ObservableCollection<FloorTablesGroup> FloorGroups { get; }
    public ObservableCollection<TableModel> AvailableDestinationTables { get; }

    public TableModel? SelectedTable
    {
        get => _selectedTable;
        set => SetProperty(ref _selectedTable, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsOpeningTable
    {
        get => _isOpeningTable;
        // Private setter: only this class changes it.
        private set => SetProperty(ref _isOpeningTable, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsAddingTable
    {
        get => _isAddingTable;
        set => SetProperty(ref _isAddingTable, value);
    }

    public int NewTableNumber
    {
        get => _newTableNumber;
        set => SetProperty(ref _newTableNumber, value);
    }

    public int NewTableCapacity
    {
        get => _newTableCapacity;
        set => SetProperty(ref _newTableCapacity, value);
    }

    public bool IsTableDetailOpen
    {
        get => _isTableDetailOpen;
        set => SetProperty(ref _isTableDetailOpen, value);
    }

    public string OrderNotes
    {
        get => _orderNotes;
        set => SetProperty(ref _orderNotes, value);
    }

    public string SuccessMessage
    {
        get => _successMessage;
        set => SetProperty(ref _successMessage, value);
    }

    public decimal OrderTotal
    {
        get => _orderTotal;
        set => SetProperty(ref _orderTotal, value);
    }

    public string NewFloorName
    {
        get => _newFloorName;
        set => SetProperty(ref _newFloorName, value);
    }

    public bool IsAddingFloor
    {
        get => _isAddingFloor;
        set => SetProperty(ref _isAddingFloor, value);
    }

    public int NewTableFloorId
    {
        get => _newTableFloorId;
        set => SetProperty(ref _newTableFloorId, value);
    }

    public bool IsChangeTablePanelOpen
    {
        get => _isChangeTablePanelOpen;
        set => SetProperty(ref _isChangeTablePanelOpen, value);
    }

    public OrderModel? OrderToMove
    {
        get => _orderToMove;
        set => SetProperty(ref _orderToMove, value);
    }

    public TableModel? SelectedDestinationTable
    {
        get => _selectedDestinationTable;
        set => SetProperty(ref _selectedDestinationTable, value);
    }

    public int? SelectedCategoryId
    {
        get => _selectedCategoryId;
        // The filter reruns on every assignment, even one repeating the current value, because
        // ApplyFilter is called whatever SetProperty reports.
        set { SetProperty(ref _selectedCategoryId, value); ApplyFilter(); }
    }

    public string SearchText
    {
        get => _searchText;
        // As with SelectedCategoryId, each assignment rebuilds FilteredMenuItems.
        set { SetProperty(ref _searchText, value); ApplyFilter(); }
    }

    public ICommand RefreshCommand { get; }
    public ICommand AddTableCommand { get; }
    public ICommand ShowAddTableCommand { get; }
    public ICommand CancelAddTableCommand { get; }
    public ICommand OpenTableDetailCommand { get; }
    public ICommand BackToTablesCommand { get; }
    public ICommand AddMenuItemToOrderCommand { get; }
    public ICommand ScanBarcodeCommand { get; }
    public ICommand RemoveItemFromOrderCommand { get; }
    public ICommand IncreaseQuantityCommand { get; }
    public ICommand DecreaseQuantityCommand { get; }
    public ICommand PlaceOrderCommand { get; }
    public ICommand ClearOrderCommand { get; }
    public ICommand FilterByCategoryCommand { get; }
    public ICommand ShowAllCategoriesCommand { get; }
    public ICommand UpdateOrderStatusCommand { get; }
    public ICommand CheckOutAndPrintCommand { get; }
    public ICommand OpenPrintDialogCommand { get; }
    public ICommand AddFloorCommand { get; }
    public ICommand ShowAddFloorCommand { get; }
    public ICommand CancelAddFloorCommand { get; }
    public ICommand ShowChangeTableCommand { get; }
    public ICommand ConfirmChangeTableCommand { get; }
    public ICommand CancelChangeTableCommand { get; }

    /// <summary>
    /// Floors are fetched before tables, one after the other, and both collections are replaced
    /// together on the dispatcher, so FloorGroups is rebuilt from a matching pair. If either fetch
    /// throws, nothing is cleared and the old lists stay on screen beside the error. It clears
    /// ErrorMessage on entry, wiping any message a caller set just before; PlaceOrderAsync saves
    /// and restores its own message around this call.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var floors = await _dataService.GetFloorsAsync();
            var tables = await _dataService.GetTablesAsync();

            // Dispatcher.Invoke runs the collection changes on the UI thread, which WPF requires
            // for bound ObservableCollections, whatever thread the code after the awaits resumes
            // on.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Floors.Clear();
                foreach (var f in floors) Floors.Add(f);

                Tables.Clear();
                foreach (var t in tables) Tables.Add(t);

                UpdateFloorGroups();
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load data: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Captures the selected id before the reload, because LoadTablesAsync replaces every
    /// TableModel instance; the matching new instance is then reselected so the detail view shows
    /// current status. Orders are fetched again only while the detail view is open. An exception
    /// from that fetch is not caught here and reaches the caller.
    /// </summary>
    public async Task RefreshAfterNotificationApprovalAsync()
    {
        var selectedTableId = SelectedTable?.Id;
        await LoadTablesAsync();

        if (!IsTableDetailOpen || selectedTableId is null) return;

        var selectedTable = Tables.FirstOrDefault(table => table.Id == selectedTableId.Value);
        if (selectedTable is not null) SelectedTable = selectedTable;

        var orders = await _dataService.GetOrdersByTableAsync(selectedTableId.Value);
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            TableOrders.Clear();
            // Completed and Cancelled orders are hidden, the same filter OpenTableDetailAsync
            // uses.
            foreach (var order in orders.Where(order =>
                         order.Status != "Completed" && order.Status != "Cancelled"))
                TableOrders.Add(order);
        });
    }

    /// <summary>
    /// Groups first follow the order in which their floor id first appears in Tables, then floors
    /// without tables are appended empty. A floor id missing from Floors is shown as General.
    /// Example: Floors 1 Ground and 2 Roof, with tables on floors 1 and 3, give Ground, General
    /// (floor 3), then an empty Roof.
    /// </summary>
    private void UpdateFloorGroups()
    {
        FloorGroups.Clear();
        var groups = Tables.GroupBy(t => t.FloorId);
        foreach (var group in groups)
        {
            var floor = Floors.FirstOrDefault(f => f.Id == group.Key);
            FloorGroups.Add(new FloorTablesGroup
            {
                FloorId = group.Key,
                FloorName = floor?.Name ?? "General",
                Tables = new ObservableCollection<TableModel>(group)
            });
        }

        // Without this pass a new floor would not show until a table is placed on it, and its edit
        // and delete commands could not be reached.
        foreach (var floor in Floors)
        {
            if (!FloorGroups.Any(g => g.FloorId == floor.Id))
            {
                FloorGroups.Add(new FloorTablesGroup
                {
                    FloorId = floor.Id,
                    FloorName = floor.Name,
                    Tables = new ObservableCollection<TableModel>()
                });
            }
        }
    }

    /// <summary>
    /// Pending entries, notes, totals and any change-table panel are reset before the fetch, so
    /// nothing from the previously opened table carries into this one. SelectedTable is set at
    /// once, but IsTableDetailOpen becomes true only after all three loads succeed; on failure the
    /// detail view stays closed while SelectedTable still points at this table.
    /// </summary>
    private async Task OpenTableDetailAsync(object? parameter)
    {
        if (parameter is not TableModel table)
        {
            return;
        }

        SelectedTable = table;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        OrderNotes = string.Empty;
        OrderItemEntries.Clear();
        OrderTotal = 0;
        CloseChangeTablePanel();
        IsOpeningTable = true;

        try
        {
            // Fetch menu, menu categories, and this table's orders concurrently.
            var menuTask = _dataService.GetMenuItemsAsync();
            var categoriesTask = _dataService.GetCategoriesAsync();
            var ordersTask = _dataService.GetOrdersByTableAsync(table.Id);
            // Task.WhenAll throws if any of the three fails, so no collection is cleared or
            // refilled from a partial result; the awaits below only read tasks that have already
            // finished.
            await Task.WhenAll(menuTask, categoriesTask, ordersTask);

            var menuItems = await menuTask;
            var categories = await categoriesTask;
            var orders = await ordersTask;

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                MenuItems.Clear();
                FilteredMenuItems.Clear();
                // Only items marked available are added, so MenuItems, which ScanBarcode searches,
                // holds no unavailable item from this load.
                foreach (var item in menuItems.Where(m => m.IsAvailable))
                {
                    MenuItems.Add(item);
                    FilteredMenuItems.Add(item);
                }

                Categories.Clear();
                foreach (var cat in categories)
                {
                    Categories.Add(cat);
                }

                TableOrders.Clear();
                foreach (var order in orders.Where(o => o.Status != "Completed" && o.Status != "Cancelled"))
                {
                    TableOrders.Add(order);
                }
            });

            // Setting the category to null also runs ApplyFilter, which applies the unchanged
            // SearchText to the freshly loaded menu.
            SelectedCategoryId = null;
            IsTableDetailOpen = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load data: " + ex.Message;
        }
        finally
        {
            IsOpeningTable = false;
        }
    }

    private void CloseTableDetail()
    {
        IsTableDetailOpen = false;
        SelectedTable = null;
        OrderItemEntries.Clear();
        OrderTotal = 0;
        SuccessMessage = string.Empty;
        CloseChangeTablePanel();
        // The reload is not awaited, so table statuses refresh in the background after returning
        // to the grid.
        _ = LoadTablesAsync();
    }

    /// <summary>
    /// Refuses while unsent entries exist, since PlaceOrderAsync places entries against
    /// SelectedTable. Destinations come from a fresh server list, not from Tables, and are limited
    /// to other tables whose status is Available in any letter case and that have no active orders,
    /// sorted by floor name then number. The first candidate is preselected; with none,
    /// SelectedDestinationTable is null and ChangeTableAsync refuses.
    /// </summary>
    private async Task ShowChangeTableAsync(object? parameter)
    {
        if (parameter is not OrderModel order || SelectedTable is null) return;
        if (OrderItemEntries.Count > 0)
        {
            ErrorMessage = "Place or clear the current menu items before changing the table.";
            return;
        }

        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        try
        {
            var tables = await _dataService.GetTablesAsync();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                AvailableDestinationTables.Clear();
                foreach (var table in tables
                    .Where(t => t.Id != SelectedTable.Id
                        && t.Status.Equals("Available", StringComparison.OrdinalIgnoreCase)
                        && t.ActiveOrderCount == 0)
                    .OrderBy(t => t.FloorName)
                    .ThenBy(t => t.TableNumber))
                    AvailableDestinationTables.Add(table);

                OrderToMove = order;
                SelectedDestinationTable = AvailableDestinationTables.FirstOrDefault();
                IsChangeTablePanelOpen = true;
            });
        }
        catch (Exception ex) { ErrorMessage = "Failed to load available tables: " + ex.Message; }
    }

    private async Task ChangeTableAsync()
    {
        if (OrderToMove is null || SelectedDestinationTable is null || SelectedTable is null)
        {
            ErrorMessage = "Please select an available destination table.";
            return;
        }

        // The values are copied before the confirmation and the awaits, because
        // CloseChangeTablePanel and OpenTableDetailAsync later null or replace the properties they
        // come from.
        var orderId = OrderToMove.Id;
        var originalTableNumber = SelectedTable.TableNumber;
        var destinationId = SelectedDestinationTable.Id;
        var destinationTableNumber = SelectedDestinationTable.TableNumber;

        var choice = System.Windows.MessageBox.Show(
            $"Move Order #{orderId} from Table {originalTableNumber} to Table {destinationTableNumber}?",
            "Change Table", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (choice != System.Windows.MessageBoxResult.Yes) return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        try
        {
            var moved = await _dataService.ChangeOrderTableAsync(orderId,
                new ChangeOrderTableModel { TableId = destinationId });
            if (moved is null)
                throw new InvalidOperationException("The order could not be moved.");

            CloseChangeTablePanel();
            await LoadTablesAsync();
            var destination = Tables.FirstOrDefault(t => t.Id == destinationId);
            // Opening the destination makes it the selected table and clears SuccessMessage, so
            // the success text is set afterwards. If the destination is missing from the reloaded
            // list, the detail view keeps the original table.
            if (destination is not null) await OpenTableDetailAsync(destination);
            SuccessMessage = $"Order #{orderId} moved to Table {destinationTableNumber}.";
        }
        catch (Exception ex) { ErrorMessage = "Failed to change table: " + ex.Message; }
        finally { IsLoading = false; }
    }

    private void CloseChangeTablePanel()
    {
        IsChangeTablePanelOpen = false;
        OrderToMove = null;
        SelectedDestinationTable = null;
        AvailableDestinationTables.Clear();
    }

    private void ScanBarcode()
    {
        // The search box doubles as the barcode field; surrounding spaces are dropped and an empty
        // code does nothing.
        var code = SearchText.Trim();
        if (code.Length == 0) return;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        // Any order awaiting checkout approval blocks new items for the whole table.
        if (TableOrders.Any(o => o.Status == "CheckoutRequested"))
        {
            ErrorMessage = "Checkout is awaiting approval. Items cannot be added.";
            return;
        }

        var item = RestaurantManagement.WPF.Helpers.MenuBarcodeSearch.Find(MenuItems, code);
        if (item is null)
        {
            ErrorMessage = "No menu item matches this barcode. Check the inventory barcode and Show on menu setting.";
            return;
        }
        if (!item.IsAvailable)
        {
            ErrorMessage = item.Name + " is not available for sale.";
            return;
        }
        AddMenuItemToOrder(item);
        // Clearing the search reruns ApplyFilter, restoring the unfiltered menu after a scan.
        SearchText = string.Empty;
        SuccessMessage = "Added " + item.Name + " to the order.";
    }

    /// <summary>
    /// Entries are merged by menu item id: adding the same item twice gives one entry with Quantity
    /// 2, not two entries. New entries receive RecalculateTotal as their Changed callback. For an
    /// existing entry, Subtotal is raised by hand after the increment so its bound subtotal
    /// updates.
    /// </summary>
    private void AddMenuItemToOrder(object? parameter)
    {
        if (parameter is not MenuItemModel menuItem) return;

        var existing = OrderItemEntries.FirstOrDefault(e => e.MenuItem?.Id == menuItem.Id);
        if (existing is not null)
        {
            existing.Quantity++;
            existing.OnPropertyChanged(nameof(OrderItemEntry.Subtotal));
        }
        else
        {
            OrderItemEntries.Add(new OrderItemEntry
            {
                MenuItem = menuItem,
                Quantity = 1,
                Changed = RecalculateTotal
            });
        }

        RecalculateTotal();
    }

    private void RemoveItemFromOrder(object? parameter)
    {
        if (parameter is OrderItemEntry entry)
        {
            OrderItemEntries.Remove(entry);
            RecalculateTotal();
        }
    }

    private void IncreaseQuantity(object? parameter)
    {
        if (parameter is OrderItemEntry entry)
        {
            entry.Quantity++;
            entry.OnPropertyChanged(nameof(OrderItemEntry.Subtotal));
            RecalculateTotal();
        }
    }

    /// <summary>
    /// At quantity 1 the entry is removed instead of dropping to 0, so no zero-quantity entry
    /// remains. Example: 3, then 2, then 1, then removed.
    /// </summary>
    private void DecreaseQuantity(object? parameter)
    {
        if (parameter is OrderItemEntry entry)
        {
            if (entry.Quantity > 1)
            {
                entry.Quantity--;
                entry.OnPropertyChanged(nameof(OrderItemEntry.Subtotal));
                RecalculateTotal();
            }
            else
            {
                OrderItemEntries.Remove(entry);
                RecalculateTotal();
            }
        }
    }

    /// <summary>
    /// Example: entries with subtotals 12.50 and 7.00 give OrderTotal 19.50; an empty list gives 0.
    /// </summary>
    private void RecalculateTotal()
    {
        OrderTotal = OrderItemEntries.Sum(e => e.Subtotal);
    }

    /// <summary>
    /// Only pending entries, notes and the total are reset; PayFirst and the selected table stay as
    /// they are.
    /// </summary>
    private void ClearOrder()
    {
        OrderItemEntries.Clear();
        OrderNotes = string.Empty;
        OrderTotal = 0;
    }

    /// <summary>
    /// Sends the pending entries as one new order for SelectedTable. Two copies of the items are
    /// built first: the request, and a list of OrderItemModel for the payment dialog and the
    /// kitchen ticket, because ClearOrder later empties OrderItemEntries and OrderNotes. After the
    /// order is created, receipt printing, kitchen printing and the order reload each have their
    /// own catch, so a failure there does not undo the placed order and only adds to ErrorMessage.
    /// </summary>
    private async Task PlaceOrderAsync()
    {
        // Both cases, no table and no entries, show the same message.
        if (SelectedTable is null || OrderItemEntries.Count == 0) 
        {
            ErrorMessage = "Please add at least one item to the order.";
            return;
        }

        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        IsLoading = true;

        try
        {
            var model = new CreateOrderModel
            {
                TableId = SelectedTable.Id,
                PayFirst = PayFirst,
                Notes = OrderNotes,
                OrderItems = OrderItemEntries.Select(e => new CreateOrderItemModel
                {
                    MenuItemId = e.MenuItem!.Id,
                    Quantity = e.Quantity,
                    IsFoc = e.IsFoc,
                    SpecialInstructions = e.SpecialInstructions
                }).ToList()
            };
            var submittedItems = OrderItemEntries.Select(e => new RestaurantManagement.Shared.Models.OrderItemModel
            {
                MenuItemId = e.MenuItem!.Id,
                MenuItemName = e.MenuItem.Name,
                Quantity = e.Quantity,
                IsFoc = e.IsFoc,
                UnitPrice = e.MenuItem.Price,
                Subtotal = e.Subtotal,
                SpecialInstructions = e.SpecialInstructions
            }).ToList();

            // Stays null unless PayFirst, so the receipt step below runs only for orders paid up
            // front.
            PrintDialogWindow? paymentDialog = null;
            if (PayFirst)
            {
                var settings = await _dataService.GetSettingsAsync()
                    ?? throw new InvalidOperationException("Could not load checkout settings.");
                // The dialog gets an unsaved OrderModel built from the entries, with no server id
                // yet. Closing it without checking out returns before CreateOrderAsync, so nothing
                // is sent, the entries stay for another try, and the finally still clears
                // IsLoading.
                paymentDialog = new PrintDialogWindow(
                    new OrderModel
                    {
                        TableId = SelectedTable.Id,
                        TableName = SelectedTable.Name,
                        TableNumber = SelectedTable.TableNumber,
                        CreatedAt = DateTime.UtcNow,
                        Notes = OrderNotes,
                        OrderItems = submittedItems
                    }, settings, true)
                { Owner = System.Windows.Application.Current.MainWindow };
                paymentDialog.ShowDialog();
                if (!paymentDialog.CheckedOut) return;
                // The payment collected in the dialog travels with the create request.
                model.Checkout = paymentDialog.CheckoutDetails;
            }

            var order = await _dataService.CreateOrderAsync(model)
                ?? throw new InvalidOperationException("The server did not return the placed order.");
            // An order reported as Offline skips the receipt, kitchen printing and both reloads;
            // only the pending entries are cleared.
            if (string.Equals(order.Status, "Offline", StringComparison.OrdinalIgnoreCase))
            {
                ClearOrder();
                SuccessMessage = "No server connection. The order was saved offline and will sync automatically.";
                return;
            }
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Shows the returned order alone until the reload below replaces the list with all
                // open orders for the table.
                TableOrders.Clear();
                TableOrders.Add(order);
            });

            ClearOrder();
            SuccessMessage = order.PaidAt.HasValue
                ? "Payment received. Order is preparing."
                : "Order placed successfully!";

            if (paymentDialog?.PrintAfterCheckout == true)
            {
                try { paymentDialog.PrintReceipt(order); }
                catch (Exception receiptEx)
                {
                    ErrorMessage = $"Order #{order.Id} saved, but receipt printing failed: " +
                                   $"{receiptEx.Message}. Reprint from Orders.";
                }
            }

            // Built from submittedItems and model.Notes, which still hold this order's items and
            // notes after ClearOrder above, so the ticket lists only what was just added.
            var kitchenOrder = RestaurantManagement.Shared.Models.KitchenSubmission.Create(
                order, submittedItems, model.Notes);
            try
            {
                if (System.Windows.MessageBox.Show(
                    "Print only the items just added to the kitchen?",
                    "Kitchen Print",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question)
                    == System.Windows.MessageBoxResult.Yes)
                {
                    var settings = await _dataService.GetSettingsAsync();
                    if (settings is not null)
                    {
                        // One ticket is generated and printed per configured kitchen printer name;
                        // with no names, or no settings, nothing prints and no message is shown.
                        foreach (var printer in RestaurantManagement.WPF.Services
                                     .KitchenPrinterSettings.GetPrinterNames(settings))
                        {
                            var document = _receiptService.GenerateReceipt(kitchenOrder, settings, true);
                            _receiptService.Print(document, printer);
                        }
                    }
                }
            }
            catch (Exception printEx)
            {
                ErrorMessage = "Order placed, but kitchen printing failed: " + printEx.Message;
            }

            try
            {
                // Reload table orders
                var orders = await _dataService.GetOrdersByTableAsync(SelectedTable.Id);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    TableOrders.Clear();
                    foreach (var o in orders.Where(o => o.Status != "Completed" && o.Status != "Cancelled"))
                    {
                        TableOrders.Add(o);
                    }
                });
            }
            catch (Exception reloadEx)
            {
                ErrorMessage = "Order placed, but the order list could not be refreshed: " + reloadEx.Message;
            }

            // Table status may have changed to Occupied — refresh the table list. The reload clears
            // ErrorMessage, so a print or reload failure from above is put back in front of its own.
            var placeError = ErrorMessage;
            await LoadTablesAsync();
            // Example: a kitchen print error followed by a successful reload leaves just the print
            // error; if the reload also fails, both messages are joined by a space, print error
            // first.
            ErrorMessage = string.Join(" ", new[] { placeError, ErrorMessage }.Where(m => m.Length > 0));
        }
        catch (Exception ex)
        {
            // Catches failures before the order exists, such as settings, the payment dialog or
            // CreateOrderAsync; the pending entries then remain for a retry.
            ErrorMessage = "Failed to place order: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void FilterByCategory(object? parameter)
    {
        // Only an int parameter is accepted; any other value is ignored.
        if (parameter is int categoryId)
        {
            SelectedCategoryId = categoryId;
        }
    }

    private void ShowAllCategories()
    {
        SelectedCategoryId = null;
    }

    /// <summary>
    /// Category and search conditions are combined, so both must hold. Search matches name,
    /// category name or barcode, ignoring case, but only the barcode test trims the text. Example:
    /// SearchText " 42" matches barcode "X42" yet matches a name only if it contains " 42" with the
    /// space. A null barcode counts as empty.
    /// </summary>
    private void ApplyFilter()
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            FilteredMenuItems.Clear();

            var items = MenuItems.AsEnumerable();

            if (SelectedCategoryId.HasValue)
            {
                items = items.Where(m => m.CategoryId == SelectedCategoryId.Value);
            }

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                items = items.Where(m =>
                    m.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    m.CategoryName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                    (m.Barcode ?? string.Empty).Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            foreach (var item in items)
            {
                FilteredMenuItems.Add(item);
            }
        });
    }

    /// <summary>
    /// The parameter packs status and id as "Status|Id"; for example "Ready|42" sets order 42 to
    /// Ready. Any other shape, or a non-numeric id, is ignored without a message.
    /// </summary>
    private async Task UpdateOrderStatusAsync(object? parameter)
    {
        if (parameter is not string paramStr) return;

        var splitParts = paramStr.Split('|');
        if (splitParts.Length != 2) return;

        var status = splitParts[0];
        if (!int.TryParse(splitParts[1], out var orderId)) return;

        await PerformStatusUpdateAsync(orderId, status);
    }

    /// <summary>
    /// Returns true when the update call succeeded, otherwise false with ErrorMessage set. A
    /// failure in the follow-up order reload also reaches the catch and returns false, even though
    /// the status change already went through. The table list reload is not awaited.
    /// </summary>
    private async Task<bool> PerformStatusUpdateAsync(int orderId, string status)
    {
        ErrorMessage = string.Empty;
        try
        {
            await _dataService.UpdateOrderStatusAsync(orderId, new UpdateOrderStatusModel
            {
                Status = status
            });
            
            // Reload active orders if table is selected
            if (SelectedTable is not null)
            {
                var orders = await _dataService.GetOrdersByTableAsync(SelectedTable.Id);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    TableOrders.Clear();
                    foreach (var order in orders.Where(o => o.Status != "Completed" && o.Status != "Cancelled"))
                    {
                        TableOrders.Add(order);
                    }
                });
                // Table status may have changed — refresh the table list.
                _ = LoadTablesAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to update order: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Both checkout commands lead into the same dialog flow.
    /// </summary>
    private async Task CheckOutAndPrintAsync(object? parameter)
    {
        if (parameter is not OrderModel order) return;
        await OpenPrintDialogAsync(order);
    }

    /// <summary>
    /// Checkout path for one existing order: refresh it, resolve any approval still outstanding,
    /// show PrintDialogWindow, then post the checkout. Approval is needed when the order is Pending
    /// or has notifications of any type other than Checkout. Each such notification is approved;
    /// with none, the Pending status is moved straight to InProgress. The order is then fetched
    /// again, and the flow stops with an error if it is still Pending.
    /// </summary>
    private async Task OpenPrintDialogAsync(object? parameter)
    {
        if (parameter is not OrderModel order) return;

        try
        {
            // Refresh the order (in case the server has it with latest state)
            // If the refresh returns null, the order passed in is used as it stands.
            order = await _dataService.GetOrderByIdAsync(order.Id) ?? order;
            // Tested on the refreshed order, so a cancellation made since the list was loaded is
            // caught here.
            if (order.Status == "Cancelled")
            {
                ErrorMessage = "Cancelled orders cannot be checked out.";
                return;
            }
            var notifications = await _dataService.GetOrderNotificationsAsync();
            var requests = notifications.Where(n => n.OrderId == order.Id && n.Type != "Checkout").ToList();
            if (order.Status == "Pending" || requests.Count > 0)
            {
                var items = string.Join("\n", order.OrderItems.Select(i => $"{i.Quantity} × {i.MenuItemName}"));
                if (System.Windows.MessageBox.Show(
                    $"Order #{order.Id} needs approval before checkout.\n\n{items}\n\n" +
                    "Approve these ordered items and continue to checkout?",
                    "Review pending order",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    return;

                foreach (var request in requests)
                    await _dataService.ApproveOrderNotificationAsync(request.Id);
                if (requests.Count == 0)
                    await _dataService.UpdateOrderStatusAsync(order.Id,
                        new UpdateOrderStatusModel { Status = "InProgress" });

                order = await _dataService.GetOrderByIdAsync(order.Id)
                    ?? throw new InvalidOperationException("The approved order could not be refreshed.");
                if (order.Status == "Pending")
                    throw new InvalidOperationException("The order still needs approval. Refresh and try again.");
            }

            var settings = await _dataService.GetSettingsAsync();
            // With no settings the method ends silently, with no dialog and no message.
            if (settings is null) return;

            // Called with false here, while PlaceOrderAsync passes true for its payment-first
            // dialog of an unsaved order.
            var dialog = new PrintDialogWindow(order, settings, false)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();

            // The receipt is printed only when checkout returns a completed order. The detail view
            // closes only after the finally block has cleared IsLoading. An exception from
            // checkout, or no completed order returned, skips the close and reaches the outer
            // catch.
            if (dialog.CheckedOut)
            {
                IsLoading = true;
                try
                {
                    var completed = await _dataService.CheckoutOrderAsync(order.Id, dialog.CheckoutDetails)
                        ?? throw new InvalidOperationException("Checkout could not be confirmed. Refresh the order before retrying.");

                    if (dialog.PrintAfterCheckout)
                        dialog.PrintReceipt(completed);

                    SuccessMessage = $"Order #{order.Id} completed.";
                }
                finally
                {
                    IsLoading = false;
                }
                // Close the table detail view to confirm the order is completed
                CloseTableDetail();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Print dialog failed: " + ex.Message;
        }
    }

    /// <summary>
    /// A zero or negative number or capacity is refused before any call. The floor id is sent as
    /// held, which is the first floor when the add panel was opened with floors present. On success
    /// the panel closes and the inputs return to 0 and the default capacity 4; on failure they are
    /// kept for correction.
    /// </summary>
    private async Task AddTableAsync()
    {
        if (NewTableNumber <= 0 || NewTableCapacity <= 0)
        {
            ErrorMessage = "Please enter valid table number and capacity.";
            return;
        }

        ErrorMessage = string.Empty;

        try
        {
            var model = new CreateTableModel
            {
                TableNumber = NewTableNumber,
                Capacity = NewTableCapacity,
                FloorId = NewTableFloorId
            };
            await _dataService.CreateTableAsync(model);

            IsAddingTable = false;
            NewTableNumber = 0;
            NewTableCapacity = 4;
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to add table: " + ex.Message;
        }
    }

    private async Task AddFloorAsync()
    {
        // A blank or whitespace name returns with no message, and the add panel stays open.
        if (string.IsNullOrWhiteSpace(NewFloorName)) return;

        try
        {
            await _dataService.CreateFloorAsync(new FloorModel { Name = NewFloorName });
            // Panel and input are reset only after the server call succeeds.
            IsAddingFloor = false;
            NewFloorName = string.Empty;
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to add floor: " + ex.Message;
        }
    }
}
