using System.Windows;
using System.Windows.Controls;
using RestaurantManagement.WPF.ViewModels;

namespace RestaurantManagement.WPF.Views;

public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        InitializeComponent();
        // Auto-refresh runs only while the view is loaded, and only with an OrdersViewModel
        // context.
        Loaded += (_, _) => (DataContext as OrdersViewModel)?.StartAutoRefresh();
        Unloaded += (_, _) => (DataContext as OrdersViewModel)?.StopAutoRefresh();
    }
}
