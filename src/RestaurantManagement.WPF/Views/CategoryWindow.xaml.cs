/*
 * Lets staff list, add, rename and delete menu categories through an IDataService and pick one to
 * hand back to the caller. The window is its own DataContext. Categories fills the grid,
 * SelectedCategory follows the grid's selection and copies its name into the CategoryName edit
 * box, and each button reads that box and reports problems through ErrorMessage instead of
 * throwing. Rows load once the window is shown, and each successful service call then patches the
 * local collection rather than reloading it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.Views;

public partial class CategoryWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    private readonly IDataService _dataService;

    public ObservableCollection<CategoryModel> Categories { get; }
    /// <summary>
    /// The caller reads this after the window closes. Add and rename also set it, so it can hold an
    /// Id even when the window is closed without UseSelected.
    /// </summary>
    public int? SelectedCategoryId { get; private set; }

    private CategoryModel? _selectedCategory;
    public CategoryModel? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // SetProperty returns false when the same row is set again, so reselecting it keeps
            // text typed in the box. Picking another row overwrites it, for example typed "Drinks"
            // becomes "Soups". Clearing the selection empties the box.
            if (SetProperty(ref _selectedCategory, value))
            {
                CategoryName = value?.Name ?? string.Empty;
            }
        }
    }

    private string _categoryName = string.Empty;
    public string CategoryName
    {
        get => _categoryName;
        set => SetProperty(ref _categoryName, value);
    }

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public CategoryWindow(IDataService dataService)
    {
        InitializeComponent();

        _dataService = dataService;
        Categories = new ObservableCollection<CategoryModel>();
        DataContext = this;

        // LoadCategoriesAsync catches every exception itself, so this async lambda does not throw
        // into the dispatcher.
        Loaded += async (_, _) => await LoadCategoriesAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            var categories = await _dataService.GetCategoriesAsync();
            // Clear runs only after the fetch succeeds, so a failed reload keeps the rows already
            // shown.
            Categories.Clear();
            foreach (var category in categories.OrderBy(c => c.Name))
            {
                Categories.Add(category);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load categories: {ex.Message}";
        }
    }

    private async void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var name = CategoryName.Trim();
        if (!ValidateName(name))
        {
            return;
        }

        try
        {
            var category = await _dataService.CreateCategoryAsync(new CreateCategoryModel { Name = name });
            if (category == null)
            {
                ErrorMessage = "Failed to add category.";
                return;
            }

            // The new row is appended at the end. Name order is applied only when the list loads.
            Categories.Add(category);
            SelectedCategory = category;
            SelectedCategoryId = category.Id;
            CategoryName = string.Empty;
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add category: {ex.Message}";
        }
    }

    private async void RenameCategory_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCategory == null)
        {
            ErrorMessage = "Select a category to rename.";
            return;
        }

        var name = CategoryName.Trim();
        // Passing the row's own Id lets a rename that only changes case pass the duplicate check,
        // such as "soups" to "Soups".
        if (!ValidateName(name, SelectedCategory.Id))
        {
            return;
        }

        try
        {
            // The row is held before the call, so a row selected while it awaits is not renamed.
            var category = SelectedCategory;
            var updated = await _dataService.UpdateCategoryAsync(category.Id, new CreateCategoryModel { Name = name });
            if (updated == null)
            {
                ErrorMessage = "Failed to rename category.";
                return;
            }

            // The name is changed on the existing object, and Items.Refresh redraws the grid so
            // the new text shows.
            category.Name = updated.Name;
            SelectedCategoryId = updated.Id;
            CategoriesGrid.Items.Refresh();
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to rename category: {ex.Message}";
        }
    }

    private async void DeleteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCategory == null)
        {
            ErrorMessage = "Select a category to delete.";
            return;
        }

        // The count comes from the loaded row. A category still used by menu items is refused
        // before the user is asked to confirm.
        if (SelectedCategory.MenuItemCount > 0)
        {
            ErrorMessage = "Move or delete menu items before deleting this category.";
            return;
        }

        var result = MessageBox.Show(
            $"Delete category '{SelectedCategory.Name}'?",
            "Delete Category",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The row is removed only after the service call returns. If it throws, the list and
            // selection stay as they were. The row is held before the call, so a row selected
            // while it awaits is not the one removed.
            var category = SelectedCategory;
            await _dataService.DeleteCategoryAsync(category.Id);
            Categories.Remove(category);
            SelectedCategory = null;
            SelectedCategoryId = null;
            CategoryName = string.Empty;
            ErrorMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete category: {ex.Message}";
        }
    }

    private void UseSelected_Click(object sender, RoutedEventArgs e)
    {
        // With no selection this gives a null Id, yet the window still closes with DialogResult
        // true.
        SelectedCategoryId = SelectedCategory?.Id;
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private bool ValidateName(string name, int? currentCategoryId = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            ErrorMessage = "Enter a category name.";
            return false;
        }

        // The check ignores case and compares against every loaded row except currentCategoryId.
        // With row 3 named "Soups", adding "SOUPS" fails, while renaming row 3 to "SOUPS" passes.
        if (Categories.Any(c => c.Id != currentCategoryId &&
                               string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorMessage = "That category already exists.";
            return false;
        }

        return true;
    }

    private bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no PropertyChanged. The bool result tells callers such as the
        // SelectedCategory setter whether anything changed.
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
