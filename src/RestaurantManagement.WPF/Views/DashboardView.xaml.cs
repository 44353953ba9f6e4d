using System.Windows;
using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for DashboardView.xaml
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
