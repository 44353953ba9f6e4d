/*
 * Backs the inventory screen. It loads items and categories from IDataService into observable
 * collections and drives one add/edit form whose fields mirror a single item. NewItem or EditItem
 * fill the form fields and open the form. AddItemAsync or UpdateItemAsync copy those fields into
 * an UpdateInventoryModel, call the service, close the form and reload the whole list. Each
 * service call raises IsLoading while it runs and reports failures through ErrorMessage instead of
 * throwing. Images come from a local file or a browser search window, and both paths upload
 * through the service, whose returned URL goes into ItemImageUrl.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Views;
using System.Net.Http;
using System.IO;
using System;

namespace RestaurantManagement.WPF.ViewModels;

public class InventoryViewModel : BaseViewModel
{
    /// <summary>
    /// Used for every load, create, update, delete, stock and upload call.
    /// </summary>
    private readonly IDataService _dataService;
    private InventoryItemModel? _selectedItem;
    private bool _isLoading;
    private string _errorMessage = string.Empty;
    
    // For modal dialog
    private bool _isAddingItem;
    /// <summary>
    /// IsAddingItem shows the form for both new and existing items; IsEditing is true only when the
    /// form was opened by EditItem.
    /// </summary>
    private bool _isEditing;
    private string _itemName = string.Empty;
    private decimal _itemQuantity;
    /// <summary>
    /// Default unit, restored by NewItem each time the form is reset.
    /// </summary>
    private string _itemUnit = "kg";
    private decimal _itemMinimumQuantity;
    private decimal _itemCostPrice;
    private string _itemBarcode = string.Empty;
    private bool _showOnMenu;
    private decimal _itemSellingPrice;
    /// <summary>
    /// A null category is sent as a null MenuCategoryId.
    /// </summary>
    private CategoryModel? _selectedMenuCategory;
    private string _itemImageUrl = string.Empty;

    public ObservableCollection<InventoryItemModel> InventoryItems { get; }
    public ObservableCollection<CategoryModel> Categories { get; }
    
    /// <summary>
    /// The item targeted by update, delete and stock adjustment; EditItem sets it, while NewItem
    /// and CancelEdit clear it.
    /// </summary>
    public InventoryItemModel? SelectedItem { get => _selectedItem; set => SetProperty(ref _selectedItem, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string ErrorMessage { get => _errorMessage; set => SetProperty(ref _errorMessage, value); }
    
    public bool IsAddingItem { get => _isAddingItem; set => SetProperty(ref _isAddingItem, value); }
    public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
    
    public string ItemName { get => _itemName; set => SetProperty(ref _itemName, value); }
    public decimal ItemQuantity { get => _itemQuantity; set => SetProperty(ref _itemQuantity, value); }
    public string ItemUnit { get => _itemUnit; set => SetProperty(ref _itemUnit, value); }
    public decimal ItemMinimumQuantity { get => _itemMinimumQuantity; set => SetProperty(ref _itemMinimumQuantity, value); }
    public decimal ItemCostPrice { get => _itemCostPrice; set => SetProperty(ref _itemCostPrice, value); }
    public string ItemBarcode { get => _itemBarcode; set => SetProperty(ref _itemBarcode, value); }
    public bool ShowOnMenu { get => _showOnMenu; set => SetProperty(ref _showOnMenu, value); }
    public decimal ItemSellingPrice { get => _itemSellingPrice; set => SetProperty(ref _itemSellingPrice, value); }
    public CategoryModel? SelectedMenuCategory { get => _selectedMenuCategory; set => SetProperty(ref _selectedMenuCategory, value); }
    public string ItemImageUrl { get => _itemImageUrl; set => SetProperty(ref _itemImageUrl, value); }

    public ICommand RefreshCommand { get; }
    public ICommand AddItemCommand { get; }
    public ICommand UpdateItemCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand AdjustStockAsyncCommand { get; }
    public ICommand EditItemCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand NewItemCommand { get; }
    public ICommand UploadImageCommand { get; }
    public ICommand WebImageCommand { get; }
    public ICommand RemoveImageCommand { get; }

    public InventoryViewModel(IDataService dataService)
    {
        _dataService = dataService;
        InventoryItems = new ObservableCollection<InventoryItemModel>();
        Categories = new ObservableCollection<CategoryModel>();

        RefreshCommand = new AsyncRelayCommand(async _ => await LoadDataAsync());
        AddItemCommand = new AsyncRelayCommand(async _ => await AddItemAsync());
        UpdateItemCommand = new AsyncRelayCommand(async _ => await UpdateItemAsync());
        DeleteItemCommand = new AsyncRelayCommand(async _ => await DeleteItemAsync());
        // Receives the command parameter, which AdjustStockAsync parses as the quantity.
        AdjustStockAsyncCommand = new AsyncRelayCommand(async p => await AdjustStockAsync(p));
        EditItemCommand = new RelayCommand(EditItem);
        CancelEditCommand = new RelayCommand(_ => CancelEdit());
        NewItemCommand = new RelayCommand(_ => NewItem());
        UploadImageCommand = new AsyncRelayCommand(async _ => await UploadImageAsync());
        WebImageCommand = new RelayCommand(_ => WebImageSearch());
        // Clears the URL on the form only; nothing reaches the service until the item is added or
        // updated.
        RemoveImageCommand = new RelayCommand(_ => ItemImageUrl = string.Empty);

        // Starts the first load without awaiting; LoadDataAsync catches its own failures and
        // writes them to ErrorMessage.
        _ = LoadDataAsync();
    }

    /// <summary>
    /// Replaces both collections wholesale. Items and categories are both fetched before either
    /// collection is touched, so a failure in either fetch leaves the existing contents unchanged.
    /// </summary>
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var items = await _dataService.GetInventoryAsync();
            var categories = await _dataService.GetCategoriesAsync();

            // The collections are bound to the UI, so they are changed on the dispatcher thread,
            // even when the awaits resume elsewhere.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                InventoryItems.Clear();
                foreach (var item in items)
                {
                    InventoryItems.Add(item);
                }
                Categories.Clear();
                foreach (var category in categories)
                {
                    Categories.Add(category);
                }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load inventory: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void NewItem()
    {
        IsAddingItem = true;
        IsEditing = false;
        SelectedItem = null;
        ItemName = string.Empty;
        ItemQuantity = 0;
        ItemUnit = "kg";
        ItemMinimumQuantity = 0;
        ItemCostPrice = 0;
        ItemBarcode = string.Empty;
        ShowOnMenu = false;
        ItemSellingPrice = 0;
        // Defaults to the first loaded category, or null if there are none.
        SelectedMenuCategory = Categories.FirstOrDefault();
        ItemImageUrl = string.Empty;
    }

    private void EditItem(object? parameter)
    {
        // Any parameter that is not an InventoryItemModel is ignored and the form stays as it was.
        if (parameter is InventoryItemModel item)
        {
            SelectedItem = item;
            IsAddingItem = true;
            IsEditing = true;
            ItemName = item.Name;
            ItemQuantity = item.Quantity;
            ItemUnit = item.Unit;
            ItemMinimumQuantity = item.MinimumQuantity;
            ItemCostPrice = item.CostPrice;
            ItemBarcode = item.Barcode;
            ShowOnMenu = item.ShowOnMenu;
            ItemSellingPrice = item.SellingPrice;
            // If the item's MenuCategoryId matches no loaded category, the selection becomes null,
            // and saving the form would send a null category.
            SelectedMenuCategory = Categories.FirstOrDefault(c => c.Id == item.MenuCategoryId);
            ItemImageUrl = item.ImageUrl;
        }
    }

    /// <summary>
    /// Only closes the form; the field values stay until NewItem or EditItem overwrite them.
    /// </summary>
    private void CancelEdit()
    {
        IsAddingItem = false;
        IsEditing = false;
        SelectedItem = null;
    }

    private async Task AddItemAsync()
    {
        // A blank or whitespace name returns silently, with no error message.
        if (string.IsNullOrWhiteSpace(ItemName)) return;

        IsLoading = true;
        try
        {
            var model = new UpdateInventoryModel
            {
                Name = ItemName,
                Quantity = ItemQuantity,
                Unit = ItemUnit,
                MinimumQuantity = ItemMinimumQuantity,
                CostPrice = ItemCostPrice,
                Barcode = ItemBarcode,
                ShowOnMenu = ShowOnMenu,
                SellingPrice = ItemSellingPrice,
                MenuCategoryId = SelectedMenuCategory?.Id,
                ImageUrl = ItemImageUrl
            };
            // If creation throws, CancelEdit is skipped, so the form stays open with the entered
            // values.
            await _dataService.CreateInventoryItemAsync(model);
            CancelEdit();
            await LoadDataAsync();
        }
        catch(Exception ex)
        {
            ErrorMessage = $"Failed to add item: {ex.Message}";
        }
        finally
        {
            // LoadDataAsync already resets IsLoading in its own finally; this covers the paths
            // where the service call throws first.
            IsLoading = false;
        }
    }

    private async Task UpdateItemAsync()
    {
        if (SelectedItem == null || string.IsNullOrWhiteSpace(ItemName)) return;

        IsLoading = true;
        try
        {
            // Sends the quantity as it was last loaded alongside the form's quantity. For example,
            // an item loaded at 10 and edited to 12 gives ExpectedQuantity 10 and Quantity 12.
            var model = new UpdateInventoryModel
            {
                ExpectedQuantity = SelectedItem.Quantity,
                Name = ItemName,
                Quantity = ItemQuantity,
                Unit = ItemUnit,
                MinimumQuantity = ItemMinimumQuantity,
                CostPrice = ItemCostPrice,
                Barcode = ItemBarcode,
                ShowOnMenu = ShowOnMenu,
                SellingPrice = ItemSellingPrice,
                MenuCategoryId = SelectedMenuCategory?.Id,
                ImageUrl = ItemImageUrl
            };

            await _dataService.UpdateInventoryItemAsync(SelectedItem.Id, model);
            CancelEdit();
            await LoadDataAsync();
        }
        catch(Exception ex)
        {
            ErrorMessage = $"Failed to update item: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task AdjustStockAsync(object? parameter)
    {
        // Needs a selected item and a parameter whose string form parses as a decimal under the
        // current culture; for example "-2.5" parses, while "abc" returns without any message.
        if (SelectedItem == null || parameter == null || !decimal.TryParse(parameter.ToString(), out var quantity))
            return;

        IsLoading = true;
        try
        {
            // The parsed value is passed to the service unchanged.
            await _dataService.AdjustStockAsync(SelectedItem.Id, quantity);
            // Unlike add, update and delete, this does not call CancelEdit, so the form stays open
            // after the reload.
            await LoadDataAsync();
        }
        catch(Exception ex)
        {
            ErrorMessage = $"Failed to adjust stock: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task DeleteItemAsync()
    {
        if (SelectedItem == null) return;

        // The modal confirmation runs before IsLoading changes; any answer other than Yes returns
        // with nothing sent.
        var result = System.Windows.MessageBox.Show(
            $"Are you sure you want to delete this inventory item?", 
            "Confirm Delete", 
            System.Windows.MessageBoxButton.YesNo, 
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        IsLoading = true;
        try
        {
            await _dataService.DeleteInventoryItemAsync(SelectedItem.Id);
            CancelEdit();
            await LoadDataAsync();
        }
        catch(Exception ex)
        {
            ErrorMessage = $"Failed to delete item: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task UploadImageAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpeg;*.jpg;*.webp)|*.png;*.jpeg;*.jpg;*.webp"
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null) both
        // stop here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var imageUrl = await _dataService.UploadImageAsync(dialog.FileName);
            // A blank URL from the service keeps the image that was already set.
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                ItemImageUrl = imageUrl;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to upload image: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Declared async void so a synchronous RelayCommand can start it; the try block below catches
    /// failures in download, decoding and upload.
    /// </summary>
    private async void WebImageSearch()
    {
        // Builds the search text: a blank name gives the fixed query, and "Rice" gives "Rice
        // product".
        var query = string.IsNullOrWhiteSpace(ItemName) 
            ? "instant food product" 
            : $"{ItemName} product";
        
        var dialog = new WebBrowserImageSearchWindow(query);
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedImageUrl))
        {
            var url = dialog.SelectedImageUrl;
            IsLoading = true;
            
            try
            {
                // A unique temporary file name; it always gets a .png extension, whatever the real
                // image format is.
                var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
                try
                {
                    byte[] imageBytes;
                    // Handle base64 data URL
                    if (url.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                    {
                        // Splits at the first comma only, so "data:image/png;base64,AAAA" gives
                        // the header and the payload; a payload that is not valid base64 makes
                        // FromBase64String throw into the outer catch.
                        var parts = url.Split(new[] { ',' }, 2);
                        // A data URL with no comma returns without an error message. The finally
                        // blocks still delete the temporary file and reset IsLoading.
                        if (parts.Length != 2) return;
                        imageBytes = Convert.FromBase64String(parts[1]);
                    }
                    else
                    {
                        // Handle direct URL
                        using var client = new HttpClient();
                        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ixvador-Restaurant-POS/1.3");
                        // A non-success HTTP status throws here and is reported as a processing
                        // failure.
                        imageBytes = await client.GetByteArrayAsync(url);
                    }
                    
                    // The bytes go to a file because the upload service takes a file path.
                    await File.WriteAllBytesAsync(tempFile, imageBytes);

                    var imageUrl = await _dataService.UploadImageAsync(tempFile);
                    // A null result clears the image. This differs from UploadImageAsync, which
                    // keeps the old URL when the result is blank.
                    ItemImageUrl = imageUrl ?? string.Empty;
                }
                finally
                {
                    // Cleanup errors are swallowed so they never replace the upload's own outcome
                    // or error.
                    try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to process image: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
