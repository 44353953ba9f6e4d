/*
 * Lists reservations and tables from IDataService and lets the user add a reservation, change the
 * selected one's status or delete it. The add form is a set of bound properties shown while
 * IsAddingReservation is true, and CancelAddReservation both hides it and restores its defaults.
 * Each change calls the service and then LoadDataAsync, which refetches both lists and replaces
 * their contents on the UI thread. As a result the view shows what the service returns rather than
 * local edits. ErrorMessage holds the latest failure text and IsLoading marks work in progress.
 */
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Helpers;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RestaurantManagement.WPF.ViewModels;

public class ReservationsViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    
    public ObservableCollection<ReservationModel> Reservations { get; }
    public ObservableCollection<TableModel> Tables { get; }
    
    private ReservationModel? _selectedReservation;
    public ReservationModel? SelectedReservation
    {
        get => _selectedReservation;
        set => SetProperty(ref _selectedReservation, value);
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
    
    private bool _isAddingReservation;
    public bool IsAddingReservation
    {
        get => _isAddingReservation;
        set => SetProperty(ref _isAddingReservation, value);
    }
    
    private string _customerName = string.Empty;
    public string CustomerName
    {
        get => _customerName;
        set => SetProperty(ref _customerName, value);
    }
    
    private string _customerPhone = string.Empty;
    public string CustomerPhone
    {
        get => _customerPhone;
        set => SetProperty(ref _customerPhone, value);
    }
    
    /// <summary>
    /// Defaults to the same time of day one day ahead; CancelAddReservation resets it by the same
    /// rule, measured from when it runs.
    /// </summary>
    private DateTime _reservationDate = DateTime.Now.AddDays(1);
    public DateTime ReservationDate
    {
        get => _reservationDate;
        set => SetProperty(ref _reservationDate, value);
    }
    
    private int _numberOfPeople = 2;
    public int NumberOfPeople
    {
        get => _numberOfPeople;
        set => SetProperty(ref _numberOfPeople, value);
    }
    
    /// <summary>
    /// Null means no table is chosen and is passed into the request as is.
    /// </summary>
    private int? _selectedTableId;
    public int? SelectedTableId
    {
        get => _selectedTableId;
        set => SetProperty(ref _selectedTableId, value);
    }
    
    public ICommand RefreshCommand { get; }
    public ICommand AddReservationCommand { get; }
    /// <summary>
    /// Takes the new status as a string command parameter; any other parameter type makes the
    /// command do nothing.
    /// </summary>
    public ICommand UpdateStatusAsyncCommand { get; }
    public ICommand DeleteReservationCommand { get; }
    public ICommand ShowAddReservationCommand { get; }
    public ICommand CancelAddReservationCommand { get; }

    public ReservationsViewModel(IDataService dataService)
    {
        _dataService = dataService;
        
        Reservations = new ObservableCollection<ReservationModel>();
        Tables = new ObservableCollection<TableModel>();
        
        RefreshCommand = new AsyncRelayCommand(async _ => await LoadDataAsync());
        AddReservationCommand = new AsyncRelayCommand(async _ => await AddReservationAsync());
        UpdateStatusAsyncCommand = new AsyncRelayCommand(async p => await UpdateStatusAsync(p));
        DeleteReservationCommand = new AsyncRelayCommand(async _ => await DeleteReservationAsync());
        
        ShowAddReservationCommand = new RelayCommand(_ => IsAddingReservation = true);
        CancelAddReservationCommand = new RelayCommand(_ => CancelAddReservation());
        
        // Initial load is not awaited; LoadDataAsync catches its own exceptions and reports them
        // in ErrorMessage.
        _ = LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        
        try
        {
            // Both lists are fetched before either collection is touched, so a failure on the
            // tables call leaves the reservations list unchanged too.
            var reservations = await _dataService.GetReservationsAsync();
            var tables = await _dataService.GetTablesAsync();
            
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Reservations.Clear();
                foreach (var reservation in reservations)
                {
                    Reservations.Add(reservation);
                }
                
                Tables.Clear();
                foreach (var table in tables)
                {
                    Tables.Add(table);
                }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load reservations: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private async Task AddReservationAsync()
    {
        // Checked before IsLoading is set, so a rejected form never shows the busy state;
        // whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(CustomerName) || string.IsNullOrWhiteSpace(CustomerPhone))
        {
            ErrorMessage = "Please enter customer name and phone.";
            return;
        }
        
        IsLoading = true;
        ErrorMessage = string.Empty;
        
        try
        {
            var request = new CreateReservationModel
            {
                CustomerName = CustomerName,
                CustomerPhone = CustomerPhone,
                ReservationDate = ReservationDate,
                NumberOfPeople = NumberOfPeople,
                TableId = SelectedTableId
            };
            
            await _dataService.CreateReservationAsync(request);
            // The form is reset before the reload, so it closes even if the reload fails.
            // LoadDataAsync catches its own errors, so this method's catch only sees failures from
            // the create call.
            CancelAddReservation();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add reservation: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private async Task UpdateStatusAsync(object? parameter)
    {
        // Does nothing without a string status and a selected reservation; ErrorMessage is not
        // cleared here, but the reload after a successful update clears it.
        if (parameter is not string status || SelectedReservation == null)
            return;
            
        IsLoading = true;
        
        try
        {
            await _dataService.UpdateReservationStatusAsync(SelectedReservation.Id, status);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to update status: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private async Task DeleteReservationAsync()
    {
        if (SelectedReservation == null) return;
        
        // The confirmation box blocks on the UI thread; only an explicit Yes goes on to the
        // service call.
        var result = System.Windows.MessageBox.Show(
            "Are you sure you want to delete this reservation?",
            "Confirm Delete",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
            
        if (result != System.Windows.MessageBoxResult.Yes) return;
        
        IsLoading = true;
        
        try
        {
            // The reload's own finally turns IsLoading off before this method's finally sets it
            // false again.
            await _dataService.DeleteReservationAsync(SelectedReservation.Id);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete reservation: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    /// <summary>
    /// Values match the field initializers: 2 people, no table, and a date one day after the
    /// current time.
    /// </summary>
    private void CancelAddReservation()
    {
        IsAddingReservation = false;
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        ReservationDate = DateTime.Now.AddDays(1);
        NumberOfPeople = 2;
        SelectedTableId = null;
    }
}
