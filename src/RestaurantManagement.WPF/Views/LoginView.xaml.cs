/*
 * Shows the login view model as a dialog in one of two modes, chosen by allowApplicationExit. When
 * it is true, Exit shuts down the whole application and Change Shop is offered. When it is false,
 * Exit only cancels, and ShowDialog returns false.
 */
using RestaurantManagement.WPF.ViewModels;
using System.Windows;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for LoginView.xaml
/// </summary>
public partial class LoginView : Window
{
    private readonly bool _allowApplicationExit;

    public LoginView(LoginViewModel viewModel, bool allowApplicationExit = true)
    {
        _allowApplicationExit = allowApplicationExit;
        InitializeComponent();

        if (!allowApplicationExit)
        {
            ChangeShopButton.Visibility = Visibility.Collapsed;
            ExitButton.Content = "Cancel";
        }

        DataContext = viewModel;
        // A successful login sets DialogResult true, which is the value ShowDialog returns to the
        // caller.
        viewModel.OnLoginSuccess += () =>
        {
            DialogResult = true;
            Close();
        };
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        if (_allowApplicationExit)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        DialogResult = false;
        Close();
    }

    private void ChangeShop_Click(object sender, RoutedEventArgs e)
    {
        if (!_allowApplicationExit)
        {
            return;
        }

        if (DataContext is LoginViewModel viewModel)
        {
            // This resets the shop connection and the entered PIN. In cancel mode the handler has
            // already returned and does nothing.
            viewModel.IsShopConnected = false;
            viewModel.Pin = string.Empty;
        }
    }
}
