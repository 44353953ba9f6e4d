/*
 * Backs a menu-editing screen. It loads categories, counters, inventory and menu items from the
 * data service into observable collections, and exposes a filtered view of the menu for search. A
 * form is filled by NewItem or EditMenuItem and cleared by CancelEdit. Add, update and delete copy
 * the form into a CreateMenuItemModel, call the service, then clear the form and reload every
 * list, so after a successful change the lists match what the service returns. Images come from a
 * local file or a browser window; web and inline data images go to a temp file first and are
 * uploaded through the same service call as local files.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Linq;
using System.Windows.Threading;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.Shared;
using Microsoft.Win32;
using System.IO;

using RestaurantManagement.WPF.Helpers;

namespace RestaurantManagement.WPF.ViewModels;

public class MenuViewModel : BaseViewModel
{
    /// <summary>
    /// Every load, save, delete and image upload in this view model goes through this service.
    /// </summary>
    private readonly Services.IDataService _dataService;
    private MenuItemModel? _selectedMenuItem;
    private CategoryModel? _selectedCategory;
    private bool _isLoading;
    private bool _isEditing;
    private bool _isFormVisible;
    /// <summary>
    /// Default view over MenuItems, filtered by FilterMenuItems and refreshed whenever SearchText
    /// changes.
    /// </summary>
    private readonly ICollectionView _menuItemsView;
    private decimal _itemPrice;
    /// <summary>
    /// Null means no category or counter is chosen; saving sends a null category as 0 and passes a
    /// null counter through unchanged.
    /// </summary>
    private int? _selectedCategoryId;
    private int? _selectedCounterId;
    private string _errorMessage = string.Empty;
    private string _searchText = string.Empty;
    private string _itemName = string.Empty;
    private string _itemDescription = string.Empty;
    private bool _itemIsAvailable = true;
    private string _newCounterName = string.Empty;
    private string _itemImageUrl = string.Empty;

    public ObservableCollection<MenuItemModel> MenuItems { get; }
    public ICollectionView FilteredMenuItems => _menuItemsView;
    public ObservableCollection<CategoryModel> Categories { get; }
    public ObservableCollection<CounterModel> Counters { get; }
    public ObservableCollection<InventoryItemModel> InventoryItems { get; }
    public ObservableCollection<MenuIngredientEntry> Ingredients { get; }

    /// <summary>
    /// Units offered in the recipe editor. NormalizeRecipeUnit maps common stored spellings onto
    /// these, so "Grams" on a loaded ingredient becomes "g" and matches an entry.
    /// </summary>
    public IReadOnlyList<string> RecipeUnits { get; } = new[] { "g", "kg", "ml", "L", "each" };

    public MenuItemModel? SelectedMenuItem
    {
        get => _selectedMenuItem;
        set => SetProperty(ref _selectedMenuItem, value);
    }

    public CategoryModel? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // The id is only pushed when SetProperty reports a real change, keeping
            // SelectedCategoryId in step with the chosen object; choosing null clears the id.
            if (SetProperty(ref _selectedCategory, value))
            {
                SelectedCategoryId = value?.Id;
            }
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

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public bool IsFormVisible
    {
        get => _isFormVisible;
        set => SetProperty(ref _isFormVisible, value);
    }

    public string ItemName
    {
        get => _itemName;
        set => SetProperty(ref _itemName, value);
    }

    public string ItemDescription
    {
        get => _itemDescription;
        set => SetProperty(ref _itemDescription, value);
    }

    public decimal ItemPrice
    {
        get => _itemPrice;
        set => SetProperty(ref _itemPrice, value);
    }

    public bool ItemIsAvailable
    {
        get => _itemIsAvailable;
        set => SetProperty(ref _itemIsAvailable, value);
    }

    public int? SelectedCategoryId
    {
        get => _selectedCategoryId;
        set => SetProperty(ref _selectedCategoryId, value);
    }

    public int? SelectedCounterId
    {
        get => _selectedCounterId;
        set => SetProperty(ref _selectedCounterId, value);
    }

    public string NewCounterName
    {
        get => _newCounterName;
        set => SetProperty(ref _newCounterName, value);
    }

    public string ItemImageUrl
    {
        get => _itemImageUrl;
        set => SetProperty(ref _itemImageUrl, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Refresh re-runs FilterMenuItems over every item, so it is skipped when the text is
            // unchanged.
            if (SetProperty(ref _searchText, value))
            {
                _menuItemsView.Refresh();
            }
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand AddItemCommand { get; }
    public ICommand UpdateItemCommand { get; }
    public ICommand DeleteItemCommand { get; }
    public ICommand EditItemCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand NewItemCommand { get; }
    public ICommand UploadImageCommand { get; }
    public ICommand WebImageCommand { get; }
    public ICommand ManageCategoriesCommand { get; }
    public ICommand CreateCounterCommand { get; }
    public ICommand AddIngredientCommand { get; }
    public ICommand RemoveIngredientCommand { get; }

    public MenuViewModel(Services.IDataService dataService)
    {
        _dataService = dataService;
        MenuItems = new ObservableCollection<MenuItemModel>();
        Categories = new ObservableCollection<CategoryModel>();
        Counters = new ObservableCollection<CounterModel>();
        InventoryItems = new ObservableCollection<InventoryItemModel>();
        Ingredients = new ObservableCollection<MenuIngredientEntry>();

        RefreshCommand = new AsyncRelayCommand(async _ => await LoadDataAsync());
        AddItemCommand = new AsyncRelayCommand(async _ => await AddMenuItemAsync());
        UpdateItemCommand = new AsyncRelayCommand(async _ => await UpdateMenuItemAsync());
        DeleteItemCommand = new AsyncRelayCommand(async _ => await DeleteMenuItemAsync());
        // Edit and Remove take the command parameter, which is the clicked menu item or ingredient
        // row; the other commands ignore it.
        EditItemCommand = new RelayCommand(EditMenuItem);
        CancelEditCommand = new RelayCommand(_ => CancelEdit());
        NewItemCommand = new RelayCommand(_ => NewItem());
        UploadImageCommand = new AsyncRelayCommand(async _ => await UploadImageAsync());
        WebImageCommand = new RelayCommand(_ => WebImageSearch());
        ManageCategoriesCommand = new AsyncRelayCommand(async _ => await ManageCategoriesAsync());
        CreateCounterCommand = new AsyncRelayCommand(async _ => await CreateCounterAsync());
        AddIngredientCommand = new RelayCommand(_ => AddIngredient());
        RemoveIngredientCommand = new RelayCommand(RemoveIngredient);

        // The default view is the one shared by bindings to the MenuItems collection, so the
        // filter set here applies wherever that collection is shown.
        _menuItemsView = CollectionViewSource.GetDefaultView(MenuItems);
        _menuItemsView.Filter = FilterMenuItems;

        // The first load is started without awaiting; any failure is caught inside LoadDataAsync
        // and shown through ErrorMessage.
        _ = LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            // The four calls run one after another. If any throws, no collection is touched and
            // the previous contents stay on screen.
            var categories = await _dataService.GetCategoriesAsync();
            var counters = await _dataService.GetCountersAsync();
            var items = await _dataService.GetMenuItemsAsync();
            var inventoryItems = await _dataService.GetInventoryAsync();

            // The bound collections are rebuilt on the UI dispatcher, each one cleared and
            // refilled in full, so removed records disappear as well.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Categories.Clear();
                foreach (var category in categories)
                {
                    Categories.Add(category);
                }

                Counters.Clear();
                foreach (var counter in counters)
                {
                    Counters.Add(counter);
                }

                InventoryItems.Clear();
                foreach (var item in inventoryItems)
                {
                    InventoryItems.Add(item);
                }

                MenuItems.Clear();
                foreach (var item in items)
                {
                    MenuItems.Add(item);
                }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load data: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Prepares the form for a new item, defaulting the category to the first loaded one, or null
    /// when no categories are loaded.
    /// </summary>
    private void NewItem()
    {
        ErrorMessage = string.Empty;
        IsFormVisible = true;
        IsEditing = false;
        SelectedMenuItem = null;
        ItemName = string.Empty;
        ItemDescription = string.Empty;
        ItemPrice = 0;
        ItemIsAvailable = true;
        ItemImageUrl = string.Empty;
        SelectedCategoryId = Categories.FirstOrDefault()?.Id;
        SelectedCounterId = null;
        Ingredients.Clear();
    }

    /// <summary>
    /// Anything other than a MenuItemModel is ignored. Items marked as cached are refused, because
    /// they lack the recipe details the form would otherwise save back.
    /// </summary>
    private void EditMenuItem(object? parameter)
    {
        if (parameter is MenuItemModel item)
        {
            if (item.IsCached)
            {
                ErrorMessage = "Reconnect and refresh the menu before editing recipes. Cached items do not contain full recipe details.";
                return;
            }

            SelectedMenuItem = item;
            IsFormVisible = true;
            IsEditing = true;
            ItemName = item.Name;
            ItemDescription = item.Description;
            ItemPrice = item.Price;
            ItemIsAvailable = item.IsAvailable;
            ItemImageUrl = item.ImageUrl;
            SelectedCategoryId = item.CategoryId;
            SelectedCounterId = item.CounterId;
            Ingredients.Clear();
            // Ingredients are copied into fresh entries, so editing rows in the form does not
            // alter the item's own list before a save.
            foreach (var ingredient in item.Ingredients)
            {
                Ingredients.Add(new MenuIngredientEntry
                {
                    InventoryItemId = ingredient.InventoryItemId,
                    Quantity = ingredient.Quantity,
                    Unit = NormalizeRecipeUnit(ingredient.Unit)
                });
            }
        }
    }

    /// <summary>
    /// Closes and clears the form, but leaves SelectedCategoryId and SelectedCounterId as they
    /// were; NewItem or EditMenuItem set them again. Successful add, update and delete also call
    /// this.
    /// </summary>
    private void CancelEdit()
    {
        ErrorMessage = string.Empty;
        IsFormVisible = false;
        IsEditing = false;
        SelectedMenuItem = null;
        ItemName = string.Empty;
        ItemDescription = string.Empty;
        ItemPrice = 0;
        ItemIsAvailable = true;
        ItemImageUrl = string.Empty;
        Ingredients.Clear();
    }

    private async Task ManageCategoriesAsync()
    {
        var dialog = new Views.CategoryWindow(_dataService)
        {
            Owner = Application.Current.MainWindow
        };

        // ShowDialog blocks until the category window closes.
        dialog.ShowDialog();
        // Reload after the dialog closes, since categories may have been added, renamed or removed
        // there. Clearing the lists makes the form's ComboBoxes push null into both ids, so they
        // are kept and put back after the reload.
        var categoryId = SelectedCategoryId;
        var counterId = SelectedCounterId;
        await LoadDataAsync();
        SelectedCounterId = counterId;

        // A category chosen inside the dialog wins; otherwise the one selected before the reload
        // is put back.
        SelectedCategoryId = dialog.SelectedCategoryId ?? categoryId;
    }

    /// <summary>
    /// Blank names are ignored and the name is trimmed before sending. The new counter is appended
    /// locally instead of reloading; a null result leaves the list and the typed name unchanged,
    /// with no message.
    /// </summary>
    private async Task CreateCounterAsync()
    {
        if (string.IsNullOrWhiteSpace(NewCounterName))
        {
            return;
        }

        try
        {
            var counter = await _dataService.CreateCounterAsync(NewCounterName.Trim());
            if (counter != null)
            {
                Counters.Add(counter);
                SelectedCounterId = counter.Id;
                NewCounterName = string.Empty;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not add counter: {ex.Message}";
        }
    }

    /// <summary>
    /// A blank name returns silently; other fields are sent as they are, including a zero price.
    /// </summary>
    private async Task AddMenuItemAsync()
    {
        if (string.IsNullOrWhiteSpace(ItemName))
        {
            return;
        }

        ErrorMessage = string.Empty;

        try
        {
            var item = new CreateMenuItemModel
            {
                Name = ItemName,
                Description = ItemDescription,
                Price = ItemPrice,
                IsAvailable = ItemIsAvailable,
                CategoryId = SelectedCategoryId ?? 0,
                CounterId = SelectedCounterId,
                ImageUrl = ItemImageUrl,
                Ingredients = BuildIngredientModels()
            };

            await _dataService.CreateMenuItemAsync(item);
            // The form is closed before reloading; if the create call throws, both steps are
            // skipped and the form keeps its values for another try.
            CancelEdit();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add item: {ex.Message}";
        }
    }

    private async Task UpdateMenuItemAsync()
    {
        // SelectedMenuItem is set only by EditMenuItem, so an update needs the form to have been
        // opened on an existing item.
        if (SelectedMenuItem == null || string.IsNullOrWhiteSpace(ItemName))
        {
            return;
        }

        ErrorMessage = string.Empty;

        try
        {
            var updated = new CreateMenuItemModel
            {
                Name = ItemName,
                Description = ItemDescription,
                Price = ItemPrice,
                IsAvailable = ItemIsAvailable,
                CategoryId = SelectedCategoryId ?? 0,
                CounterId = SelectedCounterId,
                ImageUrl = ItemImageUrl,
                Ingredients = BuildIngredientModels()
            };

            await _dataService.UpdateMenuItemAsync(SelectedMenuItem.Id, updated);
            CancelEdit();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to update item: {ex.Message}";
        }
    }

    private async Task DeleteMenuItemAsync()
    {
        // Deletes the item currently loaded into the form through EditMenuItem; without one
        // nothing happens.
        if (SelectedMenuItem == null)
        {
            return;
        }

        ErrorMessage = string.Empty;

        try
        {
            await _dataService.DeleteMenuItemAsync(SelectedMenuItem.Id);
            CancelEdit();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete item: {ex.Message}";
        }
    }

    /// <summary>
    /// Objects that are not menu items are hidden and a blank search shows everything. Otherwise a
    /// case-insensitive substring match on name or category name decides: "piz" keeps "Pizza
    /// Margherita" and anything in a "Pizza" category.
    /// </summary>
    private bool FilterMenuItems(object? obj)
    {
        if (obj is not MenuItemModel item)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        return item.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
            || item.CategoryName.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
    }

    private void AddIngredient()
    {
        // Recipe rows pick from the loaded inventory, so a row is refused while the inventory list
        // is empty.
        if (InventoryItems.Count == 0)
        {
            ErrorMessage = "Add raw items on the Inventory page first.";
            return;
        }

        ErrorMessage = string.Empty;
        // The new row has no inventory item yet, so BuildIngredientModels drops it until one is
        // chosen.
        Ingredients.Add(new MenuIngredientEntry { Quantity = 1, Unit = "g" });
    }

    private void RemoveIngredient(object? parameter)
    {
        if (parameter is MenuIngredientEntry ingredient)
        {
            Ingredients.Remove(ingredient);
        }
    }

    /// <summary>
    /// Rows without an inventory item or with a quantity of zero or less are dropped, and rows for
    /// the same inventory item collapse to the last one. Example: (item 5, 100 g), (item 5, 200 g)
    /// and (item 0, 50 g) yield a single entry, item 5 at 200 g.
    /// </summary>
    private List<SaveMenuItemIngredientModel> BuildIngredientModels()
    {
        return Ingredients
            .Where(i => i.InventoryItemId > 0 && i.Quantity > 0)
            .GroupBy(i => i.InventoryItemId)
            .Select(g => g.Last())
            .Select(i => new SaveMenuItemIngredientModel
            {
                InventoryItemId = i.InventoryItemId,
                Quantity = i.Quantity,
                Unit = i.Unit
            })
            .ToList();
    }

    /// <summary>
    /// Matching is on the trimmed, lower-cased text, but unmatched input comes back as given:
    /// "Litres" becomes "L", while " KG " matches no case and is returned as " KG ".
    /// </summary>
    private static string NormalizeRecipeUnit(string unit)
    {
        return unit.Trim().ToLowerInvariant() switch
        {
            "gram" or "grams" => "g",
            "kilogram" or "kilograms" or "kgs" => "kg",
            "milliliter" or "millilitre" or "milliliters" or "millilitres" => "ml",
            "liter" or "litre" or "liters" or "litres" => "L",
            "pc" or "pcs" or "piece" or "pieces" => "each",
            _ => unit
        };
    }

    private async Task UploadImageAsync()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg|All files (*.*)|*.*"
        };

        // A cancelled dialog does nothing. A null or empty upload result leaves the current image
        // URL in place.
        if (openFileDialog.ShowDialog() == true)
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var url = await _dataService.UploadImageAsync(openFileDialog.FileName);
                if (!string.IsNullOrEmpty(url))
                {
                    ItemImageUrl = url;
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
    }

    private async void WebImageSearch()
    {
        // The browser searches for the item name plus " food", or for a generic phrase when the
        // name is blank.
        var webWindow = new Views.WebBrowserImageSearchWindow(string.IsNullOrWhiteSpace(ItemName) ? "food menu item" : ItemName + " food");
        if (webWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(webWindow.SelectedImageUrl))
        {
            var imageUrl = webWindow.SelectedImageUrl;

            // Inline data images are split at the comma into header and base64 payload. Only a
            // result with exactly two parts is processed; otherwise nothing changes and no message
            // is shown.
            if (imageUrl.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
            {
                IsLoading = true;
                ErrorMessage = string.Empty;
                try
                {
                    var parts = imageUrl.Split(',');
                    if (parts.Length == 2)
                    {
                        byte[] bytes = Convert.FromBase64String(parts[1]);
                        // The payload is written with a .png name whatever type the header
                        // declares, under a new GUID so concurrent uploads do not share a file.
                        var tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
                        await File.WriteAllBytesAsync(tempFile, bytes);
                        
                        // The temp file is removed whether the upload succeeded or failed.
                        try
                        {
                            var url = await _dataService.UploadImageAsync(tempFile);
                            if (!string.IsNullOrEmpty(url)) ItemImageUrl = url;
                        }
                        finally { try { File.Delete(tempFile); } catch { } }
                    }
                }
                catch (Exception ex) { ErrorMessage = $"Failed to process image: {ex.Message}"; }
                finally { IsLoading = false; }
            }
            else
            {
                // Download it to a temp file and "Upload" it
                IsLoading = true;
                ErrorMessage = string.Empty;

                // The temp path is chosen before the try so the finally block can delete it even
                // when the download fails before the file exists.
                var tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".jpg");
                try
                {
                    using var client = new System.Net.Http.HttpClient();
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Versa-Restaurant-POS/1.3");
                    var bytes = await client.GetByteArrayAsync(imageUrl);
                    await File.WriteAllBytesAsync(tempFile, bytes);

                    var url = await _dataService.UploadImageAsync(tempFile);
                    // Unlike the other upload paths, a null result here clears the image URL.
                    ItemImageUrl = url ?? string.Empty;
                }
                catch (Exception ex)
                {
                    ErrorMessage = $"Failed to save web image: {ex.Message}";
                }
                finally
                {
                    try { File.Delete(tempFile); } catch { }
                    IsLoading = false;
                }
            }
        }
    }
}

/// <summary>
/// One line of an order, whose subtotal follows its item price, quantity and IsFoc flag.
/// </summary>
public class OrderItemEntry : BaseViewModel
{
    private MenuItemModel? _menuItem;
    private int _quantity = 1;
    private string _specialInstructions = string.Empty;
    /// <summary>
    /// Invoked after Quantity or IsFoc changes, for an owner that keeps totals. Setting MenuItem or
    /// SpecialInstructions raises only that property's own change, not Subtotal's and not this
    /// callback.
    /// </summary>
    public Action? Changed { get; set; }

    public MenuItemModel? MenuItem
    {
        get => _menuItem;
        set => SetProperty(ref _menuItem, value);
    }

    public int Quantity
    {
        get => _quantity;
        set
        {
            if (SetProperty(ref _quantity, value))
            {
                // Subtotal is computed, not stored, so its change is raised here for bindings to
                // re-read it.
                OnPropertyChanged(nameof(Subtotal));
                Changed?.Invoke();
            }
        }
    }

    public string SpecialInstructions
    {
        get => _specialInstructions;
        set => SetProperty(ref _specialInstructions, value);
    }

    private bool _isFoc;
    public bool IsFoc
    {
        get => _isFoc;
        set
        {
            if (SetProperty(ref _isFoc, value))
            {
                OnPropertyChanged(nameof(Subtotal));
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Example: price 4.50 and quantity 3 gives 13.50; with IsFoc set, or with no menu item, the
    /// subtotal is 0.
    /// </summary>
    public decimal Subtotal => IsFoc ? 0 : (MenuItem?.Price ?? 0) * Quantity;
}
