/*
 * Drives the orders screen: it loads orders, tables and available menu items through IDataService,
 * shows the order list with its pending and completed totals, and lets staff build a draft order,
 * check orders out and print receipts. LoadDataAsync is the central reload, and most commands
 * finish by calling it so the list matches the data service after a change. A DispatcherTimer
 * polls every four seconds through AutoRefreshAsync, which replaces only the orders. Checkout goes
 * through PrintDialogWindow, which collects payment details before the data service is asked to
 * create or complete the order.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
 using RestaurantManagement.Shared;
 using RestaurantManagement.Shared.Models;
 using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;
 using RestaurantManagement.WPF.Views;

namespace RestaurantManagement.WPF.ViewModels;

public class OrdersViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    private readonly ReceiptService _receiptService;
    private OrderModel? _selectedOrder;
    private TableModel? _selectedTable;
    private MenuItemModel? _selectedMenuItemToAdd;
    private bool _isLoading;
    private bool _isCreatingOrder;
    private bool _showActiveOnly;
    private decimal _pendingTotal;
    private decimal _completedTotal;
    private bool _isTakeaway;
    /// <summary>
    /// Created in the constructor but not started there; StartAutoRefresh and StopAutoRefresh
    /// switch polling on and off.
    /// </summary>
    private readonly DispatcherTimer _autoRefreshTimer;
    private bool _hasLoadedOrders;
    /// <summary>
    /// Set for the duration of one poll so that a slow fetch still running when the next
    /// four-second tick fires is not overlapped by a second fetch.
    /// </summary>
    private bool _isAutoRefreshing;
    private bool _payFirst;
    private string _errorMessage = string.Empty;
    private string _orderNotes = string.Empty;
    private DateTime? _selectedBusinessDate = DateTime.Today;
    private string _menuSearchText = string.Empty;
    /// <summary>
    /// Filled by ApplyOrders with the Id of every order it shows, and never cleared, so it
    /// accumulates across reloads.
    /// </summary>
    private readonly HashSet<int> _knownOrderIds = new();
    /// <summary>
    /// Maps each shown order Id to the content signature from GetOrderContentSignature, overwritten
    /// on every apply.
    /// </summary>
    private readonly Dictionary<int, string> _knownOrderContents = new();
    public ObservableCollection<MenuItemModel> FilteredMenuItems { get; } = new();

    public ObservableCollection<string> MenuCategories { get; } = new();
    /// <summary>
    /// The literal "All categories" is a sentinel meaning no category filter; FilterMenu,
    /// LoadDataAsync and StartNewOrder compare against the same text, so all of them must change
    /// together.
    /// </summary>
    private string _selectedMenuCategory = "All categories";

    public OrdersViewModel(IDataService dataService)
    {
        _dataService = dataService;
        _receiptService = new ReceiptService();
        Orders = new ObservableCollection<OrderModel>();
        Tables = new ObservableCollection<TableModel>();
        MenuItems = new ObservableCollection<MenuItemModel>();
        OrderItemEntries = new ObservableCollection<OrderItemEntry>();

        RefreshCommand = new AsyncRelayCommand(async _ => await LoadDataAsync());
        CreateOrderCommand = new AsyncRelayCommand(async _ => await CreateOrderAsync());
        UpdateStatusCommand = new AsyncRelayCommand(async p => await UpdateOrderStatusAsync(p));
        DeleteOrderCommand = new AsyncRelayCommand(async _ => await DeleteOrderAsync());
        StartNewOrderCommand = new RelayCommand(_ => StartNewOrder());
        CancelNewOrderCommand = new RelayCommand(_ => CancelNewOrder());
        // A MenuItemModel passed as the parameter replaces the current selection first; any other
        // parameter adds whatever SelectedMenuItemToAdd already holds.
        AddItemToOrderCommand = new RelayCommand(item =>
        {
            if (item is MenuItemModel menuItem) SelectedMenuItemToAdd = menuItem;
            AddItemToOrder();
        });
        // DraftTotal is computed, so adding or removing entries must raise its change; quantity
        // edits on an existing entry don't touch the collection and are reported through each
        // entry's Changed callback instead.
        OrderItemEntries.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DraftTotal));
        AddMenuSearchResultCommand = new RelayCommand(_ => AddMenuSearchResult());
        RemoveItemFromOrderCommand = new RelayCommand(RemoveItemFromOrder);
        ToggleActiveFilterCommand = new AsyncRelayCommand(async _ =>
        {
            ShowActiveOnly = !ShowActiveOnly;
            await LoadDataAsync();
        });
        // CanExecute accepts the parameter order or, failing that, the selected order, and refuses
        // when neither exists or the order is Cancelled.
        CheckOutAndPrintCommand = new AsyncRelayCommand(async p => await CheckOutAndPrintAsync(p),
            p => (p as OrderModel ?? SelectedOrder) is { } order && order.Status != "Cancelled");
        PrintReceiptCommand = new RelayCommand(p => PrintReceipt(p, false));
        OpenPrintDialogCommand = new AsyncRelayCommand(async p => await OpenPrintDialogAsync(p),
            p => (p as OrderModel ?? SelectedOrder) is { } order && order.Status != "Cancelled");
        OpenOrderDetailCommand = new AsyncRelayCommand(async p => await OpenOrderDetailAsync(p));

        _autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _autoRefreshTimer.Tick += async (_, _) => await AutoRefreshAsync();

        // The initial load is fire-and-forget; LoadDataAsync catches its own exceptions into
        // ErrorMessage.
        _ = LoadDataAsync();
    }

    /// <summary>
    /// FilterMenu runs only when SetProperty reports an actual change.
    /// </summary>
    public string SelectedMenuCategory { get => _selectedMenuCategory; set { if (SetProperty(ref _selectedMenuCategory, value)) FilterMenu(); } }
    public decimal DraftTotal => OrderItemEntries.Sum(item => item.Subtotal);

    /// <summary>
    /// Rebuilds FilteredMenuItems from MenuItems, requiring an exact category match unless the
    /// sentinel is selected, and a case-insensitive substring match on name or barcode unless the
    /// trimmed search is empty. For example, search " cola " becomes "cola" and matches "Coca Cola"
    /// or a barcode containing "COLA"; an item with a null barcode can only match by name.
    /// </summary>
    private void FilterMenu()
    {
        var search = MenuSearchText.Trim();
        FilteredMenuItems.Clear();
        foreach (var item in MenuItems.Where(item => (SelectedMenuCategory == "All categories" || item.CategoryName == SelectedMenuCategory)
            && (search.Length == 0 || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || (item.Barcode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))))
            FilteredMenuItems.Add(item);
    }

    public ObservableCollection<OrderModel> Orders { get; }
    public ObservableCollection<TableModel> Tables { get; }
    public ObservableCollection<MenuItemModel> MenuItems { get; }
    public ObservableCollection<OrderItemEntry> OrderItemEntries { get; }

    public OrderModel? SelectedOrder
    {
        get => _selectedOrder;
        set => SetProperty(ref _selectedOrder, value);
    }

    public TableModel? SelectedTable
    {
        get => _selectedTable;
        set => SetProperty(ref _selectedTable, value);
    }

    public MenuItemModel? SelectedMenuItemToAdd
    {
        get => _selectedMenuItemToAdd;
        set => SetProperty(ref _selectedMenuItemToAdd, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsCreatingOrder
    {
        get => _isCreatingOrder;
        set => SetProperty(ref _isCreatingOrder, value);
    }

    public string OrderNotes
    {
        get => _orderNotes;
        set => SetProperty(ref _orderNotes, value);
    }

    public bool ShowActiveOnly
    {
        get => _showActiveOnly;
        set => SetProperty(ref _showActiveOnly, value);
    }

    public DateTime? SelectedBusinessDate
    {
        get => _selectedBusinessDate;
        // A changed date triggers a full reload of orders, tables and menu.
        set { if (SetProperty(ref _selectedBusinessDate, value)) _ = LoadDataAsync(); }
    }

    public decimal PendingTotal { get => _pendingTotal; private set => SetProperty(ref _pendingTotal, value); }
    public decimal CompletedTotal { get => _completedTotal; private set => SetProperty(ref _completedTotal, value); }

    public string MenuSearchText { get => _menuSearchText; set { if (SetProperty(ref _menuSearchText, value)) FilterMenu(); } }

    public bool IsTakeaway
    {
        get => _isTakeaway;
        // Switching takeaway on drops the selected table; switching it off leaves the table empty
        // until one is picked.
        set { if (SetProperty(ref _isTakeaway, value) && value) SelectedTable = null; }
    }

    public ICommand RefreshCommand { get; }
    public ICommand CreateOrderCommand { get; }
    public ICommand UpdateStatusCommand { get; }
    public ICommand DeleteOrderCommand { get; }
    public ICommand StartNewOrderCommand { get; }
    public ICommand CancelNewOrderCommand { get; }
    public ICommand AddItemToOrderCommand { get; }
    public ICommand AddMenuSearchResultCommand { get; }
    public ICommand RemoveItemFromOrderCommand { get; }
    public ICommand ToggleActiveFilterCommand { get; }
    public ICommand CheckOutAndPrintCommand { get; }
    public ICommand PrintReceiptCommand { get; }
    public ICommand OpenPrintDialogCommand { get; }
 


    public ICommand OpenOrderDetailCommand { get; }
    public void StartAutoRefresh()
    {
        if (!_autoRefreshTimer.IsEnabled) _autoRefreshTimer.Start();
    }

    public void StopAutoRefresh() => _autoRefreshTimer.Stop();

    private async Task AutoRefreshAsync()
    {
        // The scope is disposed when the method returns, including the early return below.
        using var background = SessionRenewalHandler.BackgroundScope();
        // No poll runs while a draft order is open or while the previous poll is still running.
        if (_isAutoRefreshing || IsCreatingOrder) return;
        _isAutoRefreshing = true;
        try
        {
            // Fetches the same order set LoadDataAsync would, but leaves tables and menu
            // untouched; any failure is swallowed so the timer keeps ticking.
            var orders = ShowActiveOnly
                ? await _dataService.GetActiveOrdersAsync()
                : await _dataService.GetOrdersForDateAsync(SelectedBusinessDate);
            ApplyOrders(orders, notifyAboutNewOrders: true);
        }
        catch { }
        finally { _isAutoRefreshing = false; }
    }

    private void ApplyOrders(IEnumerable<OrderModel> orders, bool notifyAboutNewOrders)
    {
        // Keeps an order when no date is selected, or when its paid time (or creation time if
        // unpaid) falls on the selected date in local time; with ShowActiveOnly, any order that is
        // neither Completed nor Cancelled is kept whatever its date. For example, an unpaid
        // Pending order created the evening before the selected date stays visible only while the
        // active filter is on.
        var filteredOrders = orders.Where(order =>
            (!SelectedBusinessDate.HasValue || (order.PaidAt ?? order.CreatedAt).ToLocalTime().Date == SelectedBusinessDate.Value.Date) ||
            (ShowActiveOnly && (order.Status is not "Completed" and not "Cancelled"))).ToList();
        // Pending means unpaid and not finished; a paid order that is still InProgress counts
        // toward CompletedTotal instead, and cancelled orders count toward neither.
        PendingTotal = filteredOrders
            .Where(order => !order.PaidAt.HasValue && order.Status is not "Completed" and not "Cancelled")
            .Sum(order => order.TotalAmount);
        CompletedTotal = filteredOrders
            .Where(order => order.Status != "Cancelled" && (order.Status == "Completed" || order.PaidAt.HasValue))
            .Sum(order => order.TotalAmount);

        // The list is refilled with new instances, so the selection is remembered by Id and looked
        // up again; if that order is no longer in the list the selection becomes null.
        var selectedOrderId = SelectedOrder?.Id;

        Orders.Clear();
        foreach (var order in filteredOrders) Orders.Add(order);
        SelectedOrder = selectedOrderId.HasValue ? Orders.FirstOrDefault(order => order.Id == selectedOrderId.Value) : SelectedOrder;
        foreach (var order in filteredOrders)
        {
            _knownOrderIds.Add(order.Id);
            _knownOrderContents[order.Id] = GetOrderContentSignature(order);
        }
        _hasLoadedOrders = true;
    }

    /// <summary>
    /// Signature is status, total, item count, then each item's Id, quantity and subtotal sorted by
    /// item Id, so two fetches of an unchanged order give the same string regardless of item order.
    /// For example, status Pending, total 12.50 and items 7 and 3 give "Pending|12.50|2|3:…,7:…".
    /// </summary>
    private static string GetOrderContentSignature(OrderModel order) =>
        $"{order.Status}|{order.TotalAmount}|{order.OrderItems.Count}|{string.Join(',', order.OrderItems.OrderBy(item => item.Id).Select(item => $"{item.Id}:{item.Quantity}:{item.Subtotal}"))}";

    /// <summary>
    /// Awaits orders, tables and menu in sequence, then applies all of them in one dispatcher call
    /// so the bound collections change on the UI thread. Any failure leaves the previous
    /// collections in place and shows the message; IsLoading is reset in finally.
    /// </summary>
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var orders = ShowActiveOnly
                ? await _dataService.GetActiveOrdersAsync()
                : await _dataService.GetOrdersForDateAsync(SelectedBusinessDate);
            var tables = await _dataService.GetTablesAsync();
            var menuItems = await _dataService.GetMenuItemsAsync();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ApplyOrders(orders, _hasLoadedOrders);
                Tables.Clear(); foreach (var t in tables) Tables.Add(t);
                // Only items marked available are offered for ordering.
                MenuItems.Clear(); foreach (var m in menuItems.Where(m => m.IsAvailable)) MenuItems.Add(m);
                MenuCategories.Clear(); MenuCategories.Add("All categories");
                // Categories are the distinct non-blank names of the available items, sorted,
                // after the sentinel.
                foreach (var c in MenuItems.Select(m => m.CategoryName).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c)) MenuCategories.Add(c);
                // When the chosen category vanished after a reload, the filter falls back to the
                // sentinel; the explicit FilterMenu call below covers the case where the category
                // did not change.
                if (!MenuCategories.Contains(SelectedMenuCategory)) SelectedMenuCategory = "All categories";
                FilterMenu();
            });
        }
        catch (Exception ex) { ErrorMessage = "Failed to load data: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Resets the draft form: search, category, error, notes, table, takeaway flag and entries.
    /// </summary>
    private void StartNewOrder()
    {
        IsCreatingOrder = true;
         MenuSearchText = string.Empty;
         SelectedMenuCategory = "All categories";
         ErrorMessage = string.Empty;
        OrderNotes = string.Empty;
        SelectedTable = null;
        IsTakeaway = false;
        OrderItemEntries.Clear();
    }

    private void CancelNewOrder()
    {
        // Also called after a successful create to close and clear the draft.
        IsCreatingOrder = false;
        OrderItemEntries.Clear();
    }

    /// <summary>
    /// Entries are merged by menu item Id: adding the same item twice leaves one entry with
    /// Quantity 2 rather than two entries.
    /// </summary>
    private void AddItemToOrder()
    {
        if (SelectedMenuItemToAdd == null) return;

        var existingEntry = OrderItemEntries.FirstOrDefault(e => e.MenuItem?.Id == SelectedMenuItemToAdd.Id);
        if (existingEntry != null)
        {
            existingEntry.Quantity++;
        }
        else
        {
            OrderItemEntries.Add(new OrderItemEntry
             {
                 MenuItem = SelectedMenuItemToAdd,
                 Changed = () => OnPropertyChanged(nameof(DraftTotal)),
                Quantity = 1
            });
        }
    }

    private void RemoveItemFromOrder(object? parameter)
    {
        var entry = parameter as OrderItemEntry;
        if (entry != null)
        {
            OrderItemEntries.Remove(entry);
        }
    }

    public bool PayFirst { get => _payFirst; set => SetProperty(ref _payFirst, value); }

    /// <summary>
    /// Validates the draft, builds the request, and for takeaway or pay-first orders runs the
    /// checkout dialog before anything is sent. Cancelling that dialog returns with the draft
    /// intact. After creation the draft is closed and data reloaded, then kitchen and receipt
    /// printing are offered; print failures only set ErrorMessage because the order already exists.
    /// </summary>
    private async Task CreateOrderAsync()
    {
        // A table is required unless the order is takeaway; at least one entry is required either
        // way.
        if ((!IsTakeaway && SelectedTable == null) || OrderItemEntries.Count == 0)
        {
            ErrorMessage = IsTakeaway ? "Please add at least one item." : "Please select a table and add at least one item.";
            return;
        }

        ErrorMessage = string.Empty;
        try
        {
            var model = new CreateOrderModel
            {
                TableId = IsTakeaway ? null : SelectedTable?.Id,
                IsTakeaway = IsTakeaway,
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
            PrintDialogWindow? checkoutDialog = null;
            if (IsTakeaway || PayFirst)
            {
                var settings = await _dataService.GetSettingsAsync() ?? throw new InvalidOperationException("Could not load checkout settings.");
                // A local draft lets the dialog show totals before the order exists; a FOC line
                // has subtotal 0, otherwise price times quantity, e.g. 4.00 × 3 = 12.00.
                var draft = new OrderModel
                {
                    IsTakeaway = IsTakeaway, TableName = SelectedTable?.Name ?? string.Empty, TableId = SelectedTable?.Id,
                    TableNumber = SelectedTable?.TableNumber ?? 0, CreatedAt = DateTime.UtcNow, Notes = OrderNotes,
                    OrderItems = OrderItemEntries.Select(e => new OrderItemModel
                    {
                        MenuItemId = e.MenuItem!.Id, MenuItemName = e.MenuItem.Name, Quantity = e.Quantity,
                        IsFoc = e.IsFoc, UnitPrice = e.MenuItem.Price, Subtotal = e.IsFoc ? 0m : e.MenuItem.Price * e.Quantity,
                        SpecialInstructions = e.SpecialInstructions
                    }).ToList()
                };
                checkoutDialog = new PrintDialogWindow(draft, settings, PayFirst) { Owner = Application.Current.MainWindow, Title = PayFirst ? "Pay first" : "Takeaway checkout" };
                checkoutDialog.ShowDialog();
                // Closing the dialog without checkout sends nothing and keeps the draft for
                // editing.
                if (!checkoutDialog.CheckedOut) return;
                model.Checkout = checkoutDialog.CheckoutDetails;
            }
             var createdOrder = await _dataService.CreateOrderAsync(model);
            CancelNewOrder();
            await LoadDataAsync();
            // The kitchen print prompt appears only for pay-first orders the service returned with
            // a status other than "Offline"; one kitchen receipt goes to each printer name the
            // settings list.
            if (createdOrder != null && createdOrder.Status != "Offline" && model.PayFirst &&
                MessageBox.Show("Print this new order to the kitchen?", "Kitchen print", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    var settings = await _dataService.GetSettingsAsync() ?? throw new InvalidOperationException("Print settings unavailable.");
                    foreach (var printer in KitchenPrinterSettings.GetPrinterNames(settings))
                        new ReceiptService().Print(new ReceiptService().GenerateReceipt(createdOrder, settings, isKitchen: true), printer);
                }
                catch (Exception ex) { ErrorMessage = "Order saved, but kitchen printing failed: " + ex.Message; }
            }
            if (checkoutDialog?.PrintAfterCheckout == true && createdOrder != null)
            {
                // An "Offline" order has no completed server copy yet, so the receipt is not
                // printed now and the message directs staff to print it after syncing.
                if (createdOrder.Status == "Offline") ErrorMessage = "Takeaway saved offline. After it syncs, open the completed order to print its invoice.";
                else
                {
                    try { checkoutDialog.PrintReceipt(createdOrder); }
                    catch (Exception ex) { ErrorMessage = $"Order #{createdOrder.Id} is completed, but printing failed: {ex.Message}. Reprint from Orders; do not create it again."; }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to create order: " + ex.Message;
        }
    }

    /// <summary>
    /// The new status is the command parameter; a non-string parameter or no selected order does
    /// nothing.
    /// </summary>
    private async Task UpdateOrderStatusAsync(object? parameter)
    {
        var status = parameter as string;
        if (status == null || SelectedOrder == null) return;

        ErrorMessage = string.Empty;
        try
        {
            await _dataService.UpdateOrderStatusAsync(SelectedOrder.Id, new UpdateOrderStatusModel { Status = status });
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to update order: " + ex.Message;
        }
    }

    private async Task DeleteOrderAsync()
    {
        // Completed and Cancelled orders are ignored; the confirmation text describes the call as
        // a cancellation that stays in history.
        if (SelectedOrder == null || SelectedOrder.Status is "Completed" or "Cancelled") return;

        var confirm = MessageBox.Show($"Cancel order #{SelectedOrder.Id}? It will remain in history with your staff ID.",
            "Cancel wrong order", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        ErrorMessage = string.Empty;
        try
        {
            await _dataService.DeleteOrderAsync(SelectedOrder.Id);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to delete order: " + ex.Message;
        }
    }

    /// <summary>
    /// Thin wrapper that resolves the order and reuses the print dialog flow.
    /// </summary>
    private async Task CheckOutAndPrintAsync(object? parameter)
    {
        var order = parameter as OrderModel ?? SelectedOrder;
        if (order == null) return;

        await OpenPrintDialogAsync(order);
    }

    /// <summary>
    /// Re-fetches the order to act on its latest state, falling back to the passed instance if the
    /// fetch returns null. A Pending order, or one with pending non-Checkout notifications, must be
    /// approved first: each such notification is approved, or when there are none the status is
    /// moved to InProgress, and the order is re-fetched and must no longer be Pending. Only then is
    /// the payment dialog shown.
    /// </summary>
    private async Task OpenPrintDialogAsync(object? parameter)
    {
        var order = parameter as OrderModel ?? SelectedOrder;
        if (order == null) return;
        try
        {
            order = await _dataService.GetOrderByIdAsync(order.Id) ?? order;
            if (order.Status == "Cancelled") { ErrorMessage = "Cancelled orders cannot be checked out."; return; }
            var pendingRequests = await _dataService.GetOrderNotificationsAsync();
            var requests = pendingRequests.Where(n => n.OrderId == order.Id && n.Type != "Checkout").ToList();
            if (order.Status == "Pending" || requests.Count > 0)
            {
                var lines = string.Join("\n", order.OrderItems.Select(i => $"{i.Quantity} × {i.MenuItemName}"));
                var decision = MessageBox.Show($"Order #{order.Id} needs approval before checkout.\n\n{lines}\n\nApprove these ordered items and continue to checkout?",
                    "Review pending order", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (decision != MessageBoxResult.Yes) return;
                foreach (var request in requests) await _dataService.ApproveOrderNotificationAsync(request.Id);
                if (requests.Count == 0) await _dataService.UpdateOrderStatusAsync(order.Id, new UpdateOrderStatusModel { Status = "InProgress" });
                // Any throw here, or from the still-Pending check, lands in the catch below and
                // stops before payment.
                order = await _dataService.GetOrderByIdAsync(order.Id) ?? throw new InvalidOperationException("The approved order could not be refreshed.");
                if (order.Status == "Pending") throw new InvalidOperationException("The order still needs approval. Refresh and try again.");
            }
            var settings = await _dataService.GetSettingsAsync();
            if (settings == null) return;

            var dialog = new PrintDialogWindow(order, settings, false)
            {
                Owner = Application.Current.MainWindow
            };

            dialog.ShowDialog();
            // Checkout is sent only when the dialog reports it; the receipt is printed from the
            // returned completed order so it reflects server values. IsLoading is also cleared in
            // finally if checkout throws.
            if (dialog.CheckedOut)
            {
                IsLoading = true;
                var completedOrder = await _dataService.CheckoutOrderAsync(order.Id, dialog.CheckoutDetails);
                if (dialog.PrintAfterCheckout && completedOrder != null)
                    dialog.PrintReceipt(completedOrder);
                await LoadDataAsync();
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Checkout/print could not finish: " + ex.Message + ". Refresh the order before retrying payment; paid invoices can be reprinted from Orders.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Resolves the search text to one item with priority exact barcode, then exact name, then
    /// first name containing the text, all case-insensitive and over every available item
    /// regardless of category. For example, with items "Green Tea" and "Tea", searching "tea" picks
    /// "Tea". On success the item is added and the search box cleared.
    /// </summary>
    private void AddMenuSearchResult()
    {
        var search = MenuSearchText.Trim();
        if (search.Length == 0) return;

        SelectedMenuItemToAdd = MenuItems.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Barcode) &&
            string.Equals(m.Barcode, search, StringComparison.OrdinalIgnoreCase))
            ?? MenuItems.FirstOrDefault(m => string.Equals(m.Name, search, StringComparison.OrdinalIgnoreCase))
            ?? MenuItems.FirstOrDefault(m => m.Name.Contains(search, StringComparison.OrdinalIgnoreCase));

        if (SelectedMenuItemToAdd == null)
        {
            ErrorMessage = $"No menu item or barcode found for '{search}'.";
            return;
        }

        AddItemToOrder();
        MenuSearchText = string.Empty;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Opens a modal detail window and reloads once it closes, since the window has the data
    /// service and may change the order.
    /// </summary>
    private async Task OpenOrderDetailAsync(object? parameter)
    {
        var order = parameter as OrderModel ?? SelectedOrder;
        if (order == null) return;

        new OrderDetailWindow(order, _dataService) { Owner = Application.Current.MainWindow }.ShowDialog();
        await LoadDataAsync();
    }

    /// <summary>
    /// Async void, so only the try block's catch reports failures; the receipt goes to the front
    /// printer name, or an empty name when none is set.
    /// </summary>
    private async void PrintReceipt(object? parameter, bool isPreview)
    {
        var order = parameter as OrderModel ?? SelectedOrder;
        if (order == null) return;

        try
        {
            var settings = await _dataService.GetSettingsAsync();
            if (settings == null) return;

            var document = _receiptService.GenerateReceipt(order, settings, false);
            _receiptService.Print(document, settings.FrontPrinterName ?? "");
        }
        catch (Exception ex)
        {
            ErrorMessage = "Printing failed: " + ex.Message;
        }
    }
}
