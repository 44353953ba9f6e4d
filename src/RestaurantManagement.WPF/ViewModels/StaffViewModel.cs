/*
 * A WPF view model for a staff management screen. It loads staff members from IDataService into
 * Staff and copies a search-filtered view into FilteredStaff. It also drives an edit form whose
 * fields are kept apart from the selected model. Selecting a member or starting a new one fills
 * the form and sets IsEditing; SaveAsync then creates a member when SelectedStaff is null and
 * updates one otherwise, and DeleteAsync asks for confirmation first. A successful save or delete
 * clears the selection and reloads the list, which reapplies the filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RestaurantManagement.Shared;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Helpers;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.ViewModels
{
    public class StaffViewModel : BaseViewModel
    {
        private readonly IDataService _dataService;
        /// <summary>
        /// Besides tracking the highlighted row, this decides in SaveAsync whether to create or
        /// update: null means a new member.
        /// </summary>
        private StaffModel? _selectedStaff;
        private bool _isLoading;
        private bool _isEditing;
        private string _errorMessage = string.Empty;
        private string _successMessage = string.Empty;
        private string _searchText = string.Empty;

        // Form fields
        private string _formFullName = string.Empty;
        /// <summary>
        /// StartNew resets the form to this same default role, which is one of the Roles entries.
        /// </summary>
        private string _formRole = "Waiter";
        private string _formPhone = string.Empty;
        private string _formEmail = string.Empty;
        /// <summary>
        /// The PIN is never read back from an existing member. SelectStaff blanks it, so a save
        /// sends whatever is typed here, which may be empty.
        /// </summary>
        private string _formPinCode = string.Empty;
        private bool _formIsActive = true;

        public StaffViewModel(IDataService dataService)
        {
            _dataService = dataService;
            Staff = new ObservableCollection<StaffModel>();
            FilteredStaff = new ObservableCollection<StaffModel>();
            Roles = new List<string>
            {
                "Admin",
                "Manager",
                "Waiter",
                "Kitchen",
                "Cashier"
            };

            RefreshCommand = new AsyncRelayCommand(async _ => await LoadStaffAsync());
            NewStaffCommand = new RelayCommand(_ => StartNew());
            SaveCommand = new AsyncRelayCommand(async _ => await SaveAsync());
            DeleteCommand = new AsyncRelayCommand(async _ => await DeleteAsync());
            CancelEditCommand = new RelayCommand(_ => CancelEdit());
            SelectStaffCommand = new RelayCommand(p => SelectStaff(p));

            // The initial load is started but not awaited, so the constructor returns before data
            // arrives; IsLoading reports the pending state to the view.
            _ = LoadStaffAsync();
        }

        // =====================
        // Properties
        // =====================
        public ObservableCollection<StaffModel> Staff { get; }
        /// <summary>
        /// Staff holds the full loaded list. FilteredStaff is cleared and refilled from it by
        /// ApplyFilter.
        /// </summary>
        public ObservableCollection<StaffModel> FilteredStaff { get; }
        public List<string> Roles { get; }

        public StaffModel? SelectedStaff
        {
            get => _selectedStaff;
            set => SetProperty(ref _selectedStaff, value);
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

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // The SetProperty result is ignored, so the filter reruns on every assignment,
                // even when the text is unchanged.
                SetProperty(ref _searchText, value);
                ApplyFilter();
            }
        }

        // Form properties
        public string FormFullName
        {
            get => _formFullName;
            set => SetProperty(ref _formFullName, value);
        }

        public string FormRole
        {
            get => _formRole;
            set => SetProperty(ref _formRole, value);
        }

        public string FormPhone
        {
            get => _formPhone;
            set => SetProperty(ref _formPhone, value);
        }

        public string FormEmail
        {
            get => _formEmail;
            set => SetProperty(ref _formEmail, value);
        }

        public string FormPinCode
        {
            get => _formPinCode;
            set => SetProperty(ref _formPinCode, value);
        }

        public bool FormIsActive
        {
            get => _formIsActive;
            set => SetProperty(ref _formIsActive, value);
        }

        // =====================
        // Commands
        // =====================
        public ICommand RefreshCommand { get; }
        public ICommand NewStaffCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand SelectStaffCommand { get; }

        // =====================
        // Methods
        // =====================

        private async Task LoadStaffAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var staff = await _dataService.GetStaffAsync();

                // Collection changes that the view observes are made through the UI dispatcher.
                // Invoke runs synchronously and runs inline when the caller is already on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Staff.Clear();
                    foreach (var item in staff)
                    {
                        Staff.Add(item);
                    }
                    // ApplyFilter makes its own Dispatcher.Invoke. Here that nested call runs
                    // inline because this code is already on the UI thread.
                    ApplyFilter();
                });
            }
            catch (Exception ex)
            {
                // The resource string is a format template, and its {0} slot receives the
                // exception message.
                var errorTemplate = Application.Current.FindResource("StaffLoadFailed")?.ToString() ?? "Failed to load staff: {0}";
                ErrorMessage = string.Format(errorTemplate, ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ApplyFilter()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                FilteredStaff.Clear();

                // Whitespace-only text shows everyone. Other text is a case-insensitive substring
                // match on name or role; for example, "wait" matches a member whose role is
                // "Waiter".
                var filtered = string.IsNullOrWhiteSpace(SearchText)
                    ? Staff
                    : Staff.Where(s =>
                        s.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                        s.Role.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

                foreach (var item in filtered)
                {
                    FilteredStaff.Add(item);
                }
            });
        }

        private void SelectStaff(object? parameter)
        {
            // Any other parameter is ignored, and the current form contents are left as they are.
            if (parameter is not StaffModel staff) return;

            SelectedStaff = staff;
            FormFullName = staff.FullName;
            FormRole = staff.Role;
            FormPhone = staff.Phone;
            FormEmail = staff.Email;
            // The PIN field is blanked here instead of being copied from the member.
            FormPinCode = string.Empty;
            FormIsActive = staff.IsActive;
            IsEditing = true;
            SuccessMessage = string.Empty;
            ErrorMessage = string.Empty;
        }

        private void StartNew()
        {
            SelectedStaff = null;
            FormFullName = string.Empty;
            FormRole = "Waiter";
            FormPhone = string.Empty;
            FormEmail = string.Empty;
            FormPinCode = string.Empty;
            FormIsActive = true;
            IsEditing = true;
            SuccessMessage = string.Empty;
            ErrorMessage = string.Empty;
        }

        private void CancelEdit()
        {
            IsEditing = false;
            // Form fields and SuccessMessage keep their values. The next StartNew or SelectStaff
            // call overwrites them.
            SelectedStaff = null;
            ErrorMessage = string.Empty;
        }

        private async Task SaveAsync()
        {
            // Full name is the only field that is validated; role, phone, email and PIN pass
            // through unchecked.
            if (string.IsNullOrWhiteSpace(FormFullName))
            {
                ErrorMessage = Application.Current.FindResource("FullNameRequired")?.ToString() ?? "Full name is required.";
                return;
            }

            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                // A fresh model is built from the form instead of editing SelectedStaff, so the
                // item shown in the list keeps its old values until the reload replaces it.
                var staffMember = new StaffModel
                {
                    FullName = FormFullName,
                    Role = FormRole,
                    Phone = FormPhone,
                    Email = FormEmail,
                    PinCode = FormPinCode,
                    IsActive = FormIsActive
                };

                if (SelectedStaff == null)
                {
                    await _dataService.CreateStaffAsync(staffMember);
                    SuccessMessage = Application.Current.FindResource("StaffAddedSuccess")?.ToString() ?? "Staff member added successfully.";
                }
                else
                {
                    // The existing Id is copied onto the payload and is also passed separately as
                    // the target of the update.
                    staffMember.Id = SelectedStaff.Id;
                    await _dataService.UpdateStaffAsync(SelectedStaff.Id, staffMember);
                    SuccessMessage = Application.Current.FindResource("StaffUpdatedSuccess")?.ToString() ?? "Staff member updated successfully.";
                }

                // Edit state is cleared before the reload. LoadStaffAsync sets IsLoading to false
                // in its own finally, so the indicator drops before this method's finally runs.
                IsEditing = false;
                SelectedStaff = null;
                await LoadStaffAsync();
            }
            catch (Exception ex)
            {
                // On failure the form stays open with its values and IsEditing stays true, so the
                // user can correct the input and save again.
                var errorTemplate = Application.Current.FindResource("StaffSaveFailed")?.ToString() ?? "Failed to save: {0}";
                ErrorMessage = string.Format(errorTemplate, ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task DeleteAsync()
        {
            // With nothing selected, no dialog is shown.
            if (SelectedStaff == null) return;

            var confirmTemplate = Application.Current.FindResource("StaffDeleteConfirm")?.ToString() ?? "Delete {0}?";
            var confirmCaption = Application.Current.FindResource("ConfirmDeleteTitle")?.ToString() ?? "Confirm Delete";
            // The dialog is modal and blocks until answered. The member's full name fills the {0}
            // slot of the template.
            var result = MessageBox.Show(
                string.Format(confirmTemplate, SelectedStaff.FullName),
                confirmCaption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Only an explicit Yes continues; No or closing the dialog cancels with no state
            // changes.
            if (result != MessageBoxResult.Yes) return;

            ErrorMessage = string.Empty;
            IsLoading = true;

            try
            {
                // The delete goes to the data service by Id, and success is reported only after
                // the call completes.
                await _dataService.DeleteStaffAsync(SelectedStaff.Id);
                SuccessMessage = Application.Current.FindResource("StaffDeleted")?.ToString() ?? "Staff member deleted.";
                IsEditing = false;
                SelectedStaff = null;
                // Reloading refreshes both collections, so the deleted member disappears from the
                // filtered view while the search text is kept.
                await LoadStaffAsync();
            }
            catch (Exception ex)
            {
                var errorTemplate = Application.Current.FindResource("StaffDeleteFailed")?.ToString() ?? "Failed to delete: {0}";
                ErrorMessage = string.Format(errorTemplate, ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
