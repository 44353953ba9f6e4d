/*
 * Loads a dashboard snapshot from the data service and spreads it over bindable counters, totals
 * and two collections, then lets the user save or print the sold-menu part of that snapshot.
 * Loading starts from the constructor without awaiting and again on RefreshCommand; each load
 * clears the cached report first, so export works only after a load that returned one. Failures in
 * either path are shown through ErrorMessage rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.ViewModels;

public class DashboardViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    private int _totalActiveOrders;
    private int _availableTables;
    private int _occupiedTables;
    private int _totalTables;
    private decimal _dailyRevenue;
    private decimal _dailyExpenses;
    private decimal _dailyInventoryCost;
    private decimal _dailyProfit;
    private int _totalOrdersToday;
    private int _pendingOrders;
    private int _inProgressOrders;
    private int _completedOrdersToday;
    private bool _isLoading;
    /// <summary>
    /// Cached from the last load; null until then, after a failed load, or when the response
    /// carried no report. Export reads only this cache, never the service.
    /// </summary>
    private SoldMenuReportModel? _soldMenuReport;
    private int _todaySoldMenuTotal;
    private string _errorMessage = string.Empty;

    public DashboardViewModel(IDataService dataService)
    {
        _dataService = dataService;
        RecentOrders = new ObservableCollection<OrderModel>();
        TodayCounterTotals = new ObservableCollection<TodayCounterTotalModel>();
        RefreshCommand = new AsyncRelayCommand(async _ => await LoadDashboardAsync());
        // Both export commands pass a predicate that is false while a load runs, so export does
        // not read the cache while it is being replaced.
        ExportSoldMenuCsvCommand = new AsyncRelayCommand(async _ => await ExportSoldMenuAsync(false), _ => !IsLoading);
        PrintSoldMenuCommand = new AsyncRelayCommand(async _ => await ExportSoldMenuAsync(true), _ => !IsLoading);
        // Fire-and-forget: the constructor returns before data arrives, and LoadDashboardAsync
        // catches the exceptions from the service call itself.
        _ = LoadDashboardAsync();
    }

    public int TotalActiveOrders
    {
        get => _totalActiveOrders;
        set => SetProperty(ref _totalActiveOrders, value);
    }

    public int AvailableTables
    {
        get => _availableTables;
        set => SetProperty(ref _availableTables, value);
    }

    public int OccupiedTables
    {
        get => _occupiedTables;
        set => SetProperty(ref _occupiedTables, value);
    }

    public int TotalTables
    {
        get => _totalTables;
        set => SetProperty(ref _totalTables, value);
    }

    public decimal DailyRevenue
    {
        get => _dailyRevenue;
        set => SetProperty(ref _dailyRevenue, value);
    }

    public decimal DailyExpenses
    {
        get => _dailyExpenses;
        set => SetProperty(ref _dailyExpenses, value);
    }

    public decimal DailyInventoryCost
    {
        get => _dailyInventoryCost;
        set => SetProperty(ref _dailyInventoryCost, value);
    }

    public decimal DailyProfit
    {
        get => _dailyProfit;
        set => SetProperty(ref _dailyProfit, value);
    }

    public int TotalOrdersToday
    {
        get => _totalOrdersToday;
        set => SetProperty(ref _totalOrdersToday, value);
    }

    public int PendingOrders
    {
        get => _pendingOrders;
        set => SetProperty(ref _pendingOrders, value);
    }

    public int InProgressOrders
    {
        get => _inProgressOrders;
        set => SetProperty(ref _inProgressOrders, value);
    }

    public int CompletedOrdersToday
    {
        get => _completedOrdersToday;
        set => SetProperty(ref _completedOrdersToday, value);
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

    public ObservableCollection<OrderModel> RecentOrders { get; }

    public ObservableCollection<TodayCounterTotalModel> TodayCounterTotals { get; }

    public int TodaySoldMenuTotal
    {
        get => _todaySoldMenuTotal;
        set => SetProperty(ref _todaySoldMenuTotal, value);
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand ExportSoldMenuCsvCommand { get; }
    public System.Windows.Input.ICommand PrintSoldMenuCommand { get; }

    /// <summary>
    /// With print true it sends a landscape document to a printer the user picks; with false it
    /// writes CSV to a file the user picks. Cancelling either dialog does nothing and leaves
    /// ErrorMessage untouched.
    /// </summary>
    private async Task ExportSoldMenuAsync(bool print)
    {
        try
        {
            var report = _soldMenuReport;
            if (report == null)
            {
                // Thrown only to reach the catch below, which turns it into ErrorMessage.
                throw new InvalidOperationException("Update the API and refresh the dashboard to export sold menu details.");
            }

            var settings = await _dataService.GetSettingsAsync();
            // Settings may be null; the report still exports with a fallback shop name and no
            // currency symbol.
            var shopName = settings?.ShopName ?? "Restaurant";
            var currency = settings?.CurrencySymbol ?? "";

            if (print)
            {
                var printDialog = new System.Windows.Controls.PrintDialog();
                // Landscape is requested before the dialog opens; the document below is sized from
                // the printable area read after the dialog closes.
                printDialog.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                if (printDialog.ShowDialog() == true)
                {
                    var document = SoldMenuReportPrinter.Create(
                        report,
                        shopName,
                        currency,
                        printDialog.PrintableAreaWidth,
                        printDialog.PrintableAreaHeight);
                    printDialog.PrintDocument(document.DocumentPaginator, $"Sold menu {report.Date}");
                }
            }
            else
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = $"versa-sold-menu-{report.Date}.csv"
                };

                if (dialog.ShowDialog() == true)
                {
                    // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                    // detect UTF-8 for currency symbols and non-ASCII menu names.
                    await File.WriteAllTextAsync(dialog.FileName, report.ToCsv(shopName, currency), new System.Text.UTF8Encoding(true));
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task LoadDashboardAsync()
    {
        IsLoading = true;
        // Cleared before the call so a failed refresh cannot leave an older report available for
        // export.
        _soldMenuReport = null;
        ErrorMessage = string.Empty;
        
        try
        {
            var dashboard = await _dataService.GetDashboardAsync();
            
            // A null result leaves every counter and collection at its previous values, while the
            // report stays cleared.
            if (dashboard != null)
            {
                _soldMenuReport = dashboard.SoldMenuReport;
                TotalActiveOrders = dashboard.TotalActiveOrders;
                AvailableTables = dashboard.AvailableTables;
                OccupiedTables = dashboard.OccupiedTables;
                TotalTables = dashboard.TotalTables;
                DailyRevenue = dashboard.DailyRevenue;
                DailyExpenses = dashboard.DailyExpenses;
                DailyInventoryCost = dashboard.DailyInventoryCost;
                DailyProfit = dashboard.DailyProfit;
                TotalOrdersToday = dashboard.TotalOrdersToday;
                PendingOrders = dashboard.PendingOrders;
                InProgressOrders = dashboard.InProgressOrders;
                CompletedOrdersToday = dashboard.CompletedOrdersToday;
                TodaySoldMenuTotal = dashboard.TodaySoldMenuTotal;

                // The collections are bound to the view, so they are changed on the UI thread;
                // Invoke blocks until both are rebuilt.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Cleared and refilled rather than replaced, since the properties are get-only
                    // and the view holds these instances.
                    RecentOrders.Clear();
                    TodayCounterTotals.Clear();
                    
                    foreach (var total in dashboard.TodayCounterTotals)
                    {
                        TodayCounterTotals.Add(total);
                    }

                    foreach (var order in dashboard.RecentOrders)
                    {
                        RecentOrders.Add(order);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load dashboard: {ex.Message}. Make sure the API is running on http://localhost:5001";
        }
        finally
        {
            // Runs on success, null result and failure alike, so the export predicate turns true
            // again in every case.
            IsLoading = false;
        }
    }
}
