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
        // Navigating to Orders again keeps this view and hands it a new view model, so the
        // refresh moves from the old one to the new one.
        DataContextChanged += (_, e) =>
        {
            (e.OldValue as OrdersViewModel)?.StopAutoRefresh();
            if (IsLoaded) (e.NewValue as OrdersViewModel)?.StartAutoRefresh();
        };
    }
}
