/*
 * Loads the daily figures and report lists from IDataService and exposes them for binding, once at
 * construction and again on each RefreshCommand run. LoadReportsAsync awaits eight service calls
 * one after another. It then copies every result to the bound properties and collections in a
 * single Dispatcher.Invoke. IsLoading and ErrorMessage track each run, and any failure stops the
 * sequence and leaves the data already shown in place.
 */
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Helpers;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RestaurantManagement.WPF.ViewModels;

public class ReportsViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    
    public ObservableCollection<DailySalesModel> DailySalesSummary { get; }
    public ObservableCollection<TopItemModel> TopItems { get; }
    public ObservableCollection<DailyMenuTotalModel> DailyMenuTotals { get; }
    public ObservableCollection<WaiterKpiModel> WaiterKpis { get; }
    /// <summary>
    /// Computed from the collection, so it does not notify on its own; LoadReportsAsync raises its
    /// change by hand after refilling DailyMenuTotals.
    /// </summary>
    public bool HasDailyMenuTotals => DailyMenuTotals.Count > 0;
    
    private decimal _todaySales;
    public decimal TodaySales
    {
        get => _todaySales;
        set => SetProperty(ref _todaySales, value);
    }
    
    private decimal _todayExpenses;
    public decimal TodayExpenses
    {
        get => _todayExpenses;
        set => SetProperty(ref _todayExpenses, value);
    }
    
    private decimal _todayInventoryCost;
    public decimal TodayInventoryCost
    {
        get => _todayInventoryCost;
        set => SetProperty(ref _todayInventoryCost, value);
    }
    
    private decimal _todayProfit;
    public decimal TodayProfit
    {
        get => _todayProfit;
        set => SetProperty(ref _todayProfit, value);
    }
    
    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    
    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }
    
    public ICommand RefreshCommand { get; }

    public ReportsViewModel(IDataService dataService)
    {
        _dataService = dataService;
        
        DailySalesSummary = new ObservableCollection<DailySalesModel>();
        TopItems = new ObservableCollection<TopItemModel>();
        DailyMenuTotals = new ObservableCollection<DailyMenuTotalModel>();
        WaiterKpis = new ObservableCollection<WaiterKpiModel>();
        
        RefreshCommand = new AsyncRelayCommand(async _ => await LoadReportsAsync());
        
        // Started without awaiting; errors are caught inside LoadReportsAsync and shown through
        // ErrorMessage rather than thrown to the constructor's caller.
        _ = LoadReportsAsync();
    }

    private async Task LoadReportsAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        
        try
        {
            // The calls run in sequence, not in parallel; if, say, the fifth call throws, the last
            // three are never made and nothing below is assigned.
            var todaySales = await _dataService.GetDailySalesAsync();
            var todayExpenses = await _dataService.GetDailyExpensesAsync();
            var todayInventoryCost = await _dataService.GetDailyInventoryCostAsync();
            var todayProfit = await _dataService.GetDailyProfitAsync();
            var summary = await _dataService.GetSalesSummaryAsync(7);
            var topItems = await _dataService.GetTopItemsAsync(10);
            var dailyMenuTotals = await _dataService.GetDailyMenuTotalsAsync();
            var waiterKpis = await _dataService.GetWaiterKpisAsync(30);
            
            // Values are assigned only after every call has succeeded, so the view never shows a
            // mix of old and new figures. Invoke runs the block on the UI thread, where changes to
            // bound ObservableCollections belong.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TodaySales = todaySales;
                TodayExpenses = todayExpenses;
                TodayInventoryCost = todayInventoryCost;
                TodayProfit = todayProfit;
                
                // Each collection is cleared and refilled in place rather than replaced, since the
                // collection properties are get-only.
                DailySalesSummary.Clear();
                foreach (var item in summary)
                {
                    DailySalesSummary.Add(item);
                }
                
                TopItems.Clear();
                foreach (var item in topItems)
                {
                    TopItems.Add(item);
                }

                DailyMenuTotals.Clear();
                foreach (var item in dailyMenuTotals)
                {
                    DailyMenuTotals.Add(item);
                }
                OnPropertyChanged(nameof(HasDailyMenuTotals));

                WaiterKpis.Clear();
                foreach (var item in waiterKpis)
                {
                    WaiterKpis.Add(item);
                }
            });
        }
        catch (Exception ex)
        {
            // Reached for any service failure; the earlier totals and collections stay as they
            // were.
            ErrorMessage = $"Failed to load reports: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
