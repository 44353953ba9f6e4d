/*
 * Serves as the main window's view model: it picks which page view model is shown, builds the
 * navigation and notification commands, and polls for pending order notifications that staff can
 * approve. The signed-in user's role is read once in the constructor and decides the start page,
 * which commands can run and whether polling starts. A four-second timer and each approval call
 * LoadNotificationsAsync, which rebuilds the notification list and syncs the auto-approve flag
 * from the settings. Approval goes down one of three paths (queue a kitchen ticket for printing,
 * check out through a print dialog, or plain approve), and on success the list and any open Tables
 * page are refreshed. Settings loads set _loadingSettings around writes to AutoApproveRequests, so
 * values read from the service are not saved back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using RestaurantManagement.Shared;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        private readonly IDataService _dataService;
        private BaseViewModel? _currentViewModel;
        private string _currentViewTitle = "Dashboard";
        private readonly ReceiptService _receiptService = new();
        private readonly KitchenPrintRecovery _printRecovery = new();
        private readonly DispatcherTimer _notificationTimer;
        /// <summary>
        /// Every notification id seen by a poll is added here and none are removed, so an id that
        /// leaves and later comes back does not play the alert sound again.
        /// </summary>
        private readonly HashSet<int> _knownNotificationIds = new();
        /// <summary>
        /// Stays false until the first poll finishes, so notifications already pending at startup
        /// are treated as known and play no sound.
        /// </summary>
        private bool _hasLoadedNotifications;
        /// <summary>
        /// Re-entrancy guard for LoadNotificationsAsync. Timer ticks run on the dispatcher thread,
        /// but a poll awaits, so a tick or an approval can start while an earlier poll is still
        /// pending.
        /// </summary>
        private bool _isPollingNotifications;
        private bool _isNotificationOpen;
        private bool _autoApproveRequests;
        /// <summary>
        /// While true, the AutoApproveRequests setter does not save, so pulling the value from the
        /// service does not write it straight back.
        /// </summary>
        private bool _loadingSettings;
        private string _notificationError = string.Empty;
        /// <summary>
        /// Lets only one auto-approve save run at a time when the toggle is flipped quickly.
        /// </summary>
        private readonly SemaphoreSlim _autoApproveSaveLock = new(1, 1);

        public string AppVersion { get; } = "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown");

        public MainViewModel() : this(new HybridDataService()) { }
        public MainViewModel(IDataService dataService)
        {
            _dataService = dataService;
            StaffModel? user = SessionService.Instance.CurrentUser;
            CurrentUserName = user?.FullName ?? string.Empty;
            CurrentUserRole = user?.Role ?? string.Empty;

            // Admin and Manager start on the Dashboard. Every other role, including Waiter and
            // Cashier, starts on Tables. The title is looked up from the same resource keys
            // NavigateTo uses.
            _currentViewModel = CanAccessManagementPages ? new DashboardViewModel(_dataService) : new TablesViewModel(_dataService);
            _currentViewTitle = CanAccessManagementPages
                ? Application.Current.TryFindResource("NavDashboard") as string ?? "Dashboard"
                : Application.Current.TryFindResource("NavTables") as string ?? "Tables";
            Notifications = new ObservableCollection<AdminNotificationViewModel>();

            // The CanExecute predicates follow the guards in NavigateTo: management pages need
            // Admin or Manager, Orders is closed only to Waiter, and Tables is always available.
            NavigateToDashboardCommand = new RelayCommand(_ => NavigateTo("Dashboard"), _ => CanAccessManagementPages);
            NavigateToMenuCommand = new RelayCommand(_ => NavigateTo("Menu"), _ => CanAccessManagementPages);
            NavigateToOrdersCommand = new RelayCommand(_ => NavigateTo("Orders"), _ => CurrentUserRole != "Waiter");
            NavigateToTablesCommand = new RelayCommand(_ => NavigateTo("Tables"));
            NavigateToReservationsCommand = new RelayCommand(_ => NavigateTo("Reservations"), _ => CanAccessManagementPages);
            NavigateToInventoryCommand = new RelayCommand(_ => NavigateTo("Inventory"), _ => CanAccessManagementPages);
            NavigateToExpensesCommand = new RelayCommand(_ => NavigateTo("Expenses"), _ => CanAccessManagementPages);
            NavigateToReportsCommand = new RelayCommand(_ => NavigateTo("Reports"), _ => CanAccessManagementPages);
            NavigateToSettingsCommand = new RelayCommand(_ => NavigateTo("Settings"), _ => CanAccessManagementPages);
            NavigateToStaffCommand = new RelayCommand(_ => NavigateTo("Staff"), _ => CanAccessManagementPages);
            ToggleNotificationsCommand = new RelayCommand(_ => IsNotificationOpen = !IsNotificationOpen, _ => CanApproveOrders);
            ToggleNotificationDetailsCommand = new RelayCommand(item =>
            {
                if (item is AdminNotificationViewModel notification) notification.IsExpanded = !notification.IsExpanded;
            });
            // Both approve commands share ApproveNotificationAsync. The flag chooses the
            // kitchen-print path for order notifications; checkout notifications always open the
            // print dialog.
            ApproveNotificationCommand = new AsyncRelayCommand(async item => await ApproveNotificationAsync(item, false), _ => CanApproveOrders);
            ApproveAndPrintNotificationCommand = new AsyncRelayCommand(async item => await ApproveNotificationAsync(item, true), _ => CanApproveOrders);
            // The status message is shown through NotificationError, which the next poll
            // overwrites with the pending-order summary.
            RetryKitchenPrintCommand = new AsyncRelayCommand(async _ =>
            {
                try
                {
                    await _printRecovery.RetryAsync(_dataService);
                    NotificationError = "Kitchen tickets submitted to the print queues.";
                }
                catch (Exception ex) { NotificationError = "Kitchen print recovery: " + ex.Message; }
            }, _ => CanApproveOrders);
            _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _notificationTimer.Tick += async (_, _) => await LoadNotificationsAsync();
            // Roles that cannot approve orders never start polling, so Notifications stays empty
            // for them.
            if (CanApproveOrders) _notificationTimer.Start();
            // Not awaited. LoadSettingsAsync catches all exceptions itself, so a failed settings
            // load only leaves the defaults in place.
            _ = LoadSettingsAsync();
            if (CanApproveOrders)
            _ = LoadNotificationsAsync();
        }

        private async Task LoadSettingsAsync()
        {
            try
            {
                var settings = await _dataService.GetSettingsAsync();
                // When settings is null, the currency resource, the language and the auto-approve
                // flag all stay unchanged.
                if (settings is not null)
                {
                    _loadingSettings = true;
                    AutoApproveRequests = settings.AutoApproveRequests;
                    _loadingSettings = false;
                    // Sets the application-wide CurrencySymbol resource from the loaded settings.
                    Application.Current.Resources["CurrencySymbol"] = settings.CurrencySymbol;
                    App.ChangeLanguage(settings.Language);
                }
            }
            catch
            {
            }
        }

        public BaseViewModel? CurrentViewModel
        {
            get => _currentViewModel;
            set => SetProperty(ref _currentViewModel, value);
        }
        public string CurrentViewTitle { get => _currentViewTitle; set => SetProperty(ref _currentViewTitle, value); }
        public ObservableCollection<AdminNotificationViewModel> Notifications { get; }
        public string? CurrentUserName { get; }
        public string? CurrentUserRole { get; }
        /// <summary>
        /// Matches the role string exactly, case included, while CanApproveOrders below ignores
        /// case. So a role of "admin" can approve orders but cannot reach management pages.
        /// </summary>
        public bool CanAccessManagementPages => CurrentUserRole is "Admin" or "Manager";
        public bool CanApproveOrders => new[] { "Admin", "Manager", "Cashier" }.Contains(CurrentUserRole, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Notifications is rebuilt with Clear and Add, so LoadNotificationsAsync raises change
        /// events for these two derived properties itself.
        /// </summary>
        public int NotificationCount => Notifications.Count;
        public bool HasNotifications => NotificationCount > 0;
        public bool IsNotificationOpen
        {
            get => _isNotificationOpen;
            set => SetProperty(ref _isNotificationOpen, value);
        }
        public string NotificationError
        {
            get => _notificationError;
            set => SetProperty(ref _notificationError, value);
        }
        public bool AutoApproveRequests
        {
            get => _autoApproveRequests;
            set
            {
                // Saves only when SetProperty reports a change and the value did not come from a
                // settings load. The save runs in the background and reports its errors through
                // NotificationError.
                if (SetProperty(ref _autoApproveRequests, value) && !_loadingSettings)
                    _ = SaveAutoApproveAsync(value);
            }
        }

        private async Task SaveAutoApproveAsync(bool enabled)
        {
            await _autoApproveSaveLock.WaitAsync();
            try
            {
                await _dataService.SetAutoApproveAsync(enabled);
            }
            catch (Exception ex) { NotificationError = ex.Message; }
            finally { _autoApproveSaveLock.Release(); }
        }

        public ICommand NavigateToDashboardCommand { get; }
        public ICommand NavigateToMenuCommand { get; }
        public ICommand NavigateToOrdersCommand { get; }
        public ICommand NavigateToTablesCommand { get; }
        public ICommand NavigateToReservationsCommand { get; }
        public ICommand NavigateToInventoryCommand { get; }
        public ICommand NavigateToExpensesCommand { get; }
        public ICommand NavigateToReportsCommand { get; }
        public ICommand NavigateToSettingsCommand { get; }
        public ICommand NavigateToStaffCommand { get; }
        public ICommand ToggleNotificationsCommand { get; }
        public ICommand ToggleNotificationDetailsCommand { get; }
        public ICommand ApproveNotificationCommand { get; }
        public ICommand ApproveAndPrintNotificationCommand { get; }
        public ICommand RetryKitchenPrintCommand { get; }

        /// <summary>
        /// Runs on each timer tick and after each approval. The whole poll runs inside the scope
        /// returned by SessionRenewalHandler.BackgroundScope, which is disposed when it ends.
        /// </summary>
        private async Task LoadNotificationsAsync()
        {
            using (SessionRenewalHandler.BackgroundScope())
            {
            if (_isPollingNotifications) return;
            _isPollingNotifications = true;
            try
            {
                var pending = await _dataService.GetOrderNotificationsAsync();
                // Settings are read again on every poll, so an auto-approve change made elsewhere
                // shows up within about one timer interval.
                var settings = await _dataService.GetSettingsAsync();
                if (settings is not null)
                {
                    _loadingSettings = true;
                    try
                    {
                        AutoApproveRequests = settings.AutoApproveRequests;
                    }
                    finally
                    {
                        _loadingSettings = false;
                    }
                }
                // Records the expanded notifications by id before the list is cleared, so their
                // open state survives the rebuild.
                var expanded = Notifications.Where(item => item.IsExpanded).Select(item => item.Id).ToHashSet();
                // Example: after earlier polls the known ids are {1, 2}. If this poll returns {2,
                // 3}, newIds is [3] and the sound plays. On the first poll newIds is always empty.
                var newIds = _hasLoadedNotifications
                    ? pending.Select(item => item.Id).Where(id => !_knownNotificationIds.Contains(id)).ToList()
                    : new List<int>();
                Notifications.Clear();
                // The list is shown newest first, by CreatedAt.
                foreach (var item in pending.OrderByDescending(item => item.CreatedAt))
                {
                    var view = new AdminNotificationViewModel(item) { IsExpanded = expanded.Contains(item.Id) };
                    Notifications.Add(view);
                    _knownNotificationIds.Add(item.Id);
                }
                _hasLoadedNotifications = true;
                // Replaces whatever message was there, including an approval error, with the local
                // pending-order summary. Error text therefore lasts only until the next poll.
                NotificationError = await new LocalDatabaseService().GetPendingOrderSummaryAsync();
                var pendingPrints = await _printRecovery.PendingAsync();
                // Appends a count of tickets still held by print recovery, for example " 2 kitchen
                // ticket(s) await print recovery."
                if (pendingPrints.Count > 0) NotificationError += $" {pendingPrints.Count} kitchen ticket(s) await print recovery.";
                OnPropertyChanged(nameof(NotificationCount));
                OnPropertyChanged(nameof(HasNotifications));
                if (newIds.Count > 0) SystemSounds.Exclamation.Play();
            }
            catch (Exception ex) { NotificationError = "Notifications could not refresh: " + ex.Message; }
            finally { _isPollingNotifications = false; }
            }
        }

        private async Task ApproveNotificationAsync(object? parameter, bool print)
        {
            // Checks the role again here, as well as in the commands' CanExecute, and ignores any
            // parameter that is not a notification view model.
            if (!CanApproveOrders || parameter is not AdminNotificationViewModel notification) return;
            NotificationError = string.Empty;
            try
            {
                // For an order notification with print requested, the ticket is queued with print
                // recovery and then its retry runs for this notification id with the data service.
                // This path makes no direct approve call and does not refresh the Tables page
                // before returning.
                if (print && !notification.IsCheckout)
                {
                    var printSettings = await _dataService.GetSettingsAsync() ?? throw new InvalidOperationException("Print settings unavailable.");
                    var printOrder = await _dataService.GetOrderByIdAsync(notification.OrderId) ?? throw new InvalidOperationException("Order unavailable.");
                    await _printRecovery.QueueAsync(notification.Model, printOrder, printSettings);
                    await _printRecovery.RetryAsync(_dataService, notification.Id);
                    await LoadNotificationsAsync();
                    return;
                }
                if (notification.IsCheckout)
                {
                    // Loads the order fresh by id instead of using the notification's copy, so the
                    // dialog shows the order as it stands now.
                    var latestOrder = await _dataService.GetOrderByIdAsync(notification.OrderId)
                        ?? throw new InvalidOperationException("The order could not be loaded.");
                    var settings = await _dataService.GetSettingsAsync()
                        ?? throw new InvalidOperationException("Restaurant print settings are unavailable.");
                    var dialog = new Views.PrintDialogWindow(latestOrder, settings) { Owner = Application.Current.MainWindow };
                    dialog.ShowDialog();
                    // Closing the dialog without checking out returns at once, with no data change
                    // and no refresh.
                    if (!dialog.CheckedOut) return;
                    // A null result throws, and the outer catch shows the message. Printing
                    // happens only after a confirmed checkout.
                    var checkedOutOrder = await _dataService.CheckoutOrderAsync(latestOrder.Id,
                        dialog.CheckoutDetails)
                        ?? throw new InvalidOperationException("Checkout could not be confirmed. Refresh the order before retrying.");
                    // The list and the Tables page are refreshed before printing, so a print
                    // failure cannot leave them out of date.
                    await LoadNotificationsAsync();
                    if (CurrentViewModel is TablesViewModel checkoutTablesViewModel)
                        await checkoutTablesViewModel.RefreshAfterNotificationApprovalAsync();
                    if (dialog.PrintAfterCheckout)
                    {
                        // Has its own catch, so a printer error is reported as a print problem on
                        // an order that is already completed, not as a failed checkout.
                        try { dialog.PrintReceipt(checkedOutOrder); }
                        catch (Exception printEx)
                        {
                            NotificationError = $"Order #{checkedOutOrder.Id} is completed, but printing failed: {printEx.Message}. Reprint its invoice from Orders.";
                        }
                    }
                    return;
                }
                else
                {
                    // Plain approval: the service call comes first, and only after it succeeds are
                    // the Tables page and the notifications refreshed.
                    await _dataService.ApproveOrderNotificationAsync(notification.Id);
                    if (print)
                    {
                        var settings = await _dataService.GetSettingsAsync()
                            ?? throw new InvalidOperationException("Restaurant print settings are unavailable.");
                        var order = await _dataService.GetOrderByIdAsync(notification.OrderId)
                            ?? throw new InvalidOperationException("The approved order could not be loaded for printing.");
                        if (!notification.IsCheckout)
                        {
                            order.OrderItems = notification.Model.Items;
                            foreach (string printer in Services.KitchenPrinterSettings.GetPrinterNames(settings))
                            {
                                var document = _receiptService.GenerateReceipt(order, settings, true);
                                _receiptService.Print(document, printer);
                            }
                        }
                        else
                        {
                            var document = _receiptService.GenerateReceipt(order, settings, false);
                            _receiptService.Print(document, settings.FrontPrinterName ?? string.Empty);
                        }
                    }
                }
                // Only a Tables page that is currently open is refreshed. Other pages are rebuilt
                // from scratch the next time they are navigated to.
                if (CurrentViewModel is TablesViewModel tablesViewModel)
                    await tablesViewModel.RefreshAfterNotificationApprovalAsync();
                await LoadNotificationsAsync();
            }
            catch (Exception ex) { NotificationError = ex.Message; }
        }

        private void NavigateTo(string viewName)
        {
            // Waiter can only open Tables. Other roles without management access can open only
            // Orders and Tables, so a blocked name returns before the title or view changes.
            if (CurrentUserRole == "Waiter" && viewName != "Tables")
                return;
            if (!CanAccessManagementPages && viewName is not ("Orders" or "Tables"))
                return;

            // Maps each view name to its localized title resource. An unknown name is used as its
            // own key, and the raw name becomes the title if no resource is found.
            var key = viewName switch
            {
                "Dashboard" => "NavDashboard",
                "Menu" => "NavMenu",
                "Orders" => "NavOrders",
                "Tables" => "NavTables",
                "Reservations" => "NavReservations",
                "Inventory" => "NavInventory",
                "Expenses" => "NavExpenses",
                "Reports" => "NavReports",
                "Settings" => "NavSettings",
                "Staff" => "NavStaff",
                _ => viewName
            };
            CurrentViewTitle = Application.Current.TryFindResource(key) as string ?? viewName;

            // Every navigation builds a new page view model, so returning to a page reloads it
            // rather than keeping its earlier state. An unknown name falls back to the Dashboard.
            CurrentViewModel = viewName switch
            {
                "Dashboard" => new DashboardViewModel(_dataService),
                "Menu" => new MenuViewModel(_dataService),
                "Orders" => new OrdersViewModel(_dataService),
                "Tables" => new TablesViewModel(_dataService),
                "Reservations" => new ReservationsViewModel(_dataService),
                "Inventory" => new InventoryViewModel(_dataService),
                "Expenses" => new ExpensesViewModel(_dataService),
                "Reports" => new ReportsViewModel(_dataService),
                "Settings" => new SettingsViewModel(_dataService),
                "Staff" => new StaffViewModel(_dataService),
                _ => new DashboardViewModel(_dataService)
            };
        }
    }

    /// <summary>
    /// One bindable ingredient row, giving an inventory item id, a quantity and a unit. A new row
    /// defaults to a quantity of 1 and the unit "g".
    /// </summary>
    public class MenuIngredientEntry : BaseViewModel
    {
        private int _inventoryItemId;
        private decimal _quantity = 1m;
        private string _unit = "g";
        public int InventoryItemId { get => _inventoryItemId; set => SetProperty(ref _inventoryItemId, value); }
        public decimal Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
        public string Unit { get => _unit; set => SetProperty(ref _unit, value); }
    }
}
