/*
 * Edits application settings that live both in a local file through LocalSettingsService and on
 * the server through IDataService. It also applies the currency symbol and language to the running
 * app. The constructor lists installed printers, fills Settings from the local file, then starts
 * an API refresh; when that returns settings, they replace the local ones and are written back to
 * the file. Kitchen printer choice is held in KitchenPrinterOption items, whose IsSelected changes
 * are watched to cap the number selected, and it is copied into Settings on save. Saving
 * validates, writes the local file first, and treats a failed server update as a partial success.
 */
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Helpers;
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows.Input;

namespace RestaurantManagement.WPF.ViewModels;

public class SettingsViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    private readonly LocalSettingsService _localSettingsService;
    private bool _isLoading;
    private SettingModel _settings = new();
    private string _errorMessage = string.Empty;
    private string _successMessage = string.Empty;

    public SettingsViewModel(IDataService dataService)
    {
        _dataService = dataService;
        _localSettingsService = new LocalSettingsService();
        AvailablePrinters = new ObservableCollection<string>();
        KitchenPrinters = new ObservableCollection<KitchenPrinterOption>();
        SaveCommand = new AsyncRelayCommand(async _ => await SaveSettingsAsync());
        UploadLogoCommand = new AsyncRelayCommand(async _ => await UploadLogoAsync());
        // Printers are listed before the settings are loaded so that ApplyKitchenPrinterSelections
        // has options to mark.
        LoadAvailablePrinters();
        
        // Load settings from local file immediately so URL and Language are available
        Settings = _localSettingsService.LoadSettings();
        // The address the data service is using overrides whatever the file holds, so the field
        // shows the current connection.
        Settings.ConnectionString = _dataService.ApiBaseUrl;
        ApplyKitchenPrinterSelections();
        ApplyLocalSettings();
        
        // Then try refreshing from API
        _ = LoadSettingsAsync();
    }
    
    private void ApplyLocalSettings()
    {
        // Empty values leave the current currency resource and language untouched.
        if (!string.IsNullOrEmpty(Settings.CurrencySymbol))
        {
            System.Windows.Application.Current.Resources["CurrencySymbol"] = Settings.CurrencySymbol;
        }

        if (!string.IsNullOrEmpty(Settings.Language))
        {
            App.ChangeLanguage(Settings.Language);
        }
    }

    public ObservableCollection<string> AvailablePrinters { get; }
    public ObservableCollection<KitchenPrinterOption> KitchenPrinters { get; }
    
    public SettingModel Settings
    {
        get => _settings;
        set => SetProperty(ref _settings, value);
    }

    private void LoadAvailablePrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            var printQueues = server.GetPrintQueues(new[] 
            { 
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            });
            
            foreach (var queue in printQueues)
            {
                AvailablePrinters.Add(queue.FullName);
                var option = new KitchenPrinterOption(queue.FullName);
                // Subscribing to each option lets the view model undo a selection that would go
                // over the limit.
                option.PropertyChanged += KitchenPrinterOption_PropertyChanged;
                KitchenPrinters.Add(option);
            }
        }
        catch (Exception ex)
        {
            // On failure the printer lists stay empty or partly filled; with none listed,
            // SaveSettingsAsync keeps the stored printer choice.
            ErrorMessage = $"Printers could not be listed: {ex.Message}";
        }
    }

    private void ApplyKitchenPrinterSelections()
    {
        var selectedPrinters = KitchenPrinterSettings.GetPrinterNames(Settings);

        foreach (var printer in KitchenPrinters)
        {
            // Names match case-insensitively. Each assignment also runs the limit check in
            // KitchenPrinterOption_PropertyChanged, so a stored list longer than the limit cannot
            // leave more than MaximumPrinters options selected.
            printer.IsSelected = selectedPrinters.Contains(printer.Name, StringComparer.OrdinalIgnoreCase);
        }
    }

    private void KitchenPrinterOption_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(KitchenPrinterOption.IsSelected) ||
            sender is not KitchenPrinterOption option)
        {
            return;
        }

        // The count includes this option, so when MaximumPrinters are already selected the newest
        // choice is undone. Resetting it re-enters this handler, which then returns because
        // IsSelected is false.
        if (option.IsSelected &&
            KitchenPrinters.Count(printer => printer.IsSelected) > KitchenPrinterSettings.MaximumPrinters)
        {
            option.IsSelected = false;
            ErrorMessage = "You can select up to 5 kitchen printers.";
        }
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
    
    public string SuccessMessage
    {
        get => _successMessage;
        set => SetProperty(ref _successMessage, value);
    }
    
    public ICommand SaveCommand { get; }
    public ICommand UploadLogoCommand { get; }

    private async Task LoadSettingsAsync()
    {
        IsLoading = true;
        try
        {
            var apiSettings = await _dataService.GetSettingsAsync();
            // A null result keeps the settings loaded from the file.
            if (apiSettings != null)
            {
                // The server's stored address is replaced by the one in use, so the server's value
                // never changes the address this client connects to.
                apiSettings.ConnectionString = _dataService.ApiBaseUrl;
                Settings = apiSettings;
                ApplyKitchenPrinterSelections();

                // Keep local settings in sync with what the API returned
                _localSettingsService.SaveSettings(Settings);
                ApplyLocalSettings();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load settings: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private async Task SaveSettingsAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        
        try
        {
            // Inclusive range: 0 and 100 pass, 100.5 fails. Returning here still runs the finally,
            // so IsLoading is reset.
            if (Settings.TaxRate < 0 || Settings.TaxRate > 100)
            {
                ErrorMessage = "Tax rate must be between 0 and 100%.";
                return;
            }

            // Selected printers are written into Settings before anything is saved, so both the
            // local file and the server receive them. With no printers listed the stored choice is
            // kept.
            if (KitchenPrinters.Count > 0)
                KitchenPrinterSettings.SetPrinterNames(
                    Settings,
                    KitchenPrinters.Where(printer => printer.IsSelected).Select(printer => printer.Name));

            // Printer names were already written into Settings above, so they stay in memory when
            // this check fails, but nothing is saved.
            if (!LocalSettingsService.TryNormalizeApiBaseUrl(Settings.ConnectionString, out var normalizedApiBaseUrl))
            {
                ErrorMessage = "Enter a valid HTTP or HTTPS API Base URL.";
                return;
            }

            Settings.ConnectionString = normalizedApiBaseUrl;
            // The file is written before the server call, so a server failure still leaves the new
            // settings stored locally.
            _localSettingsService.SaveSettings(Settings);

            try
            {
                await _dataService.UpdateSettingsAsync(Settings);
            }
            catch (Exception apiEx)
            {
                // The error is kept and execution continues, so the new currency and language
                // still take effect.
                ErrorMessage = $"Saved locally. API sync failed: {apiEx.Message}";
            }
            
            System.Windows.Application.Current.Resources["CurrencySymbol"] = Settings.CurrencySymbol;
            App.ChangeLanguage(Settings.Language);
            // ErrorMessage was cleared at the start, so here it is non-empty only when the server
            // update failed.
            SuccessMessage = string.IsNullOrEmpty(ErrorMessage) ? "Settings saved successfully!" : "Settings saved locally.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save settings: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
    
    private async Task UploadLogoAsync()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg"
        };

        // ShowDialog returns a nullable bool; only true, meaning a file was chosen, continues.
        if (openFileDialog.ShowDialog() == true)
        {
            try
            {
                var imageUrl = await _dataService.UploadImageAsync(openFileDialog.FileName);
                if (imageUrl != null)
                {
                    Settings.LogoUrl = imageUrl;
                    // Settings keeps the same object, so the change is raised by hand; the new
                    // logo URL reaches the file and server only on the next save.
                    OnPropertyChanged(nameof(Settings));
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to upload logo: {ex.Message}";
            }
        }
    }
}

public sealed class KitchenPrinterOption : BaseViewModel
{
    private bool _isSelected;

    public KitchenPrinterOption(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Raises a change notification so SettingsViewModel can enforce the selection limit.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
