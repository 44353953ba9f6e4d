/*
 * Lists shop expenses in a date range with their sum and drives one form used both to add and to
 * edit an expense. EditExpense fills the form from a chosen expense and sets IsEditing,
 * SaveExpenseAsync then updates that expense instead of creating one, and ResetForm returns the
 * form to defaults after save, delete or cancel. Every successful change reloads the whole list
 * from the service rather than patching it locally.
 */
using System.Collections.ObjectModel;
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;
using System.Windows;

namespace RestaurantManagement.WPF.ViewModels;

public class ExpensesViewModel : BaseViewModel
{
    private readonly IDataService _dataService;
    private ShopExpenseModel? _selectedExpense;
    private string _description = string.Empty;
    /// <summary>
    /// Matches the first entry of Categories, so a fresh form shows a listed choice.
    /// </summary>
    private string _category = "General";
    private decimal _amount;
    private DateTime _expenseDate = DateTime.Today;
    private string _notes = string.Empty;
    /// <summary>
    /// The initial filter covers today and the 30 days before it; the dates are sent as they are on
    /// each load, and changing them does not reload until RefreshCommand runs.
    /// </summary>
    private DateTime _fromDate = DateTime.Today.AddDays(-30);
    private DateTime _toDate = DateTime.Today;
    private decimal _totalExpenses;
    private bool _isEditing;
    private bool _isFormVisible;
    private bool _isLoading;
    private string _errorMessage = string.Empty;
    private string _successMessage = string.Empty;

    public ExpensesViewModel(IDataService dataService)
    {
        _dataService = dataService;
        Expenses = new ObservableCollection<ShopExpenseModel>();
        // Fixed choices; EditExpense falls back to "General" only for a blank stored category, so
        // a non-blank one outside this list is kept as it is.
        Categories = new ObservableCollection<string>
        {
            "General", "Ingredients", "Staff", "Rent", "Utilities", "Maintenance", "Marketing", "Other"
        };

        RefreshCommand = new AsyncRelayCommand(async _ => await LoadExpensesAsync());
        SaveCommand = new AsyncRelayCommand(async _ => await SaveExpenseAsync());
        // Synchronous and takes the expense as the command parameter, unlike DeleteCommand, which
        // acts on SelectedExpense.
        EditCommand = new RelayCommand(EditExpense);
        DeleteCommand = new AsyncRelayCommand(async _ => await DeleteExpenseAsync());
        NewCommand = new RelayCommand(_ => ShowNewForm());
        CancelCommand = new RelayCommand(_ => ResetForm());

        _ = LoadExpensesAsync();
    }

    public ObservableCollection<ShopExpenseModel> Expenses { get; }
    public ObservableCollection<string> Categories { get; }

    public ShopExpenseModel? SelectedExpense
    {
        get => _selectedExpense;
        set => SetProperty(ref _selectedExpense, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string Category
    {
        get => _category;
        set => SetProperty(ref _category, value);
    }

    public decimal Amount
    {
        get => _amount;
        set => SetProperty(ref _amount, value);
    }

    public DateTime ExpenseDate
    {
        get => _expenseDate;
        set => SetProperty(ref _expenseDate, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public DateTime FromDate
    {
        get => _fromDate;
        set => SetProperty(ref _fromDate, value);
    }

    public DateTime ToDate
    {
        get => _toDate;
        set => SetProperty(ref _toDate, value);
    }

    public decimal TotalExpenses
    {
        get => _totalExpenses;
        set => SetProperty(ref _totalExpenses, value);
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

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand EditCommand { get; }
    public System.Windows.Input.ICommand DeleteCommand { get; }
    public System.Windows.Input.ICommand NewCommand { get; }
    public System.Windows.Input.ICommand CancelCommand { get; }

    private async Task LoadExpensesAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        
        try
        {
            var expenses = await _dataService.GetShopExpensesAsync(FromDate, ToDate);
            
            // Expenses is bound to the view, so it is rebuilt on the UI thread; the total is
            // computed from the rebuilt collection in the same step, so it matches the shown rows,
            // and an empty range gives 0.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Expenses.Clear();
                foreach (var expense in expenses)
                {
                    Expenses.Add(expense);
                }
                TotalExpenses = Expenses.Sum(e => e.Amount);
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load expenses: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task SaveExpenseAsync()
    {
        // Validation runs before IsLoading is set, so a rejected form never shows the loading
        // state; a zero or negative amount is refused.
        if (string.IsNullOrWhiteSpace(Description) || Amount <= 0)
        {
            ErrorMessage = "Description and amount are required.";
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;

        try
        {
            var model = new CreateShopExpenseModel
            {
                Description = Description,
                Category = Category,
                Amount = Amount,
                ExpenseDate = ExpenseDate,
                Notes = Notes
            };

            // Both conditions are needed: IsEditing without a selection is saved as a new expense.
            if (IsEditing && SelectedExpense != null)
            {
                await _dataService.UpdateShopExpenseAsync(SelectedExpense.Id, model);
            }
            else
            {
                await _dataService.CreateShopExpenseAsync(model);
            }

            // Evaluated before ResetForm clears IsEditing and SelectedExpense, which is why the
            // message can still tell an update from an add.
            SuccessMessage = IsEditing && SelectedExpense != null ? "Expense updated." : "Expense added.";
            ResetForm();
            // The nested load sets IsLoading false in its own finally before this method's finally
            // does the same.
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save expense: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void EditExpense(object? parameter)
    {
        // Any other parameter, including null, is ignored and the form stays as it was.
        if (parameter is not ShopExpenseModel expense) return;

        SelectedExpense = expense;
        Description = expense.Description;
        Category = string.IsNullOrWhiteSpace(expense.Category) ? "General" : expense.Category;
        Amount = expense.Amount;
        ExpenseDate = expense.ExpenseDate;
        Notes = expense.Notes;
        IsFormVisible = true;
        // Neither message is cleared here, unlike in ShowNewForm.
        IsEditing = true;
    }

    private async Task DeleteExpenseAsync()
    {
        if (SelectedExpense == null)
        {
            ErrorMessage = "Select an expense to delete.";
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"Delete expense '{SelectedExpense.Description}'?",
            "Delete Expense",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer but Yes leaves the selection and the form untouched.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await _dataService.DeleteShopExpenseAsync(SelectedExpense.Id);
            SuccessMessage = "Expense deleted.";
            // ResetForm runs before the reload, so the deleted row's selection is dropped rather
            // than pointing at a row no longer listed.
            ResetForm();
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to delete expense: {ex.Message}";
        }
    }

    /// <summary>
    /// Also clears SelectedExpense, so a later delete without choosing again reports "Select an
    /// expense to delete."; the messages are left alone so a success text survives the reset.
    /// </summary>
    private void ResetForm()
    {
        SelectedExpense = null;
        Description = string.Empty;
        Category = "General";
        Amount = 0;
        ExpenseDate = DateTime.Today;
        Notes = string.Empty;
        IsFormVisible = false;
        IsEditing = false;
    }

    private void ShowNewForm()
    {
        // Reset first so a half-edited expense is discarded and the form opens in add mode.
        ResetForm();
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        IsFormVisible = true;
    }
}
