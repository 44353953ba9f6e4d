using System.Windows;
using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for StaffView.xaml
/// </summary>
public partial class StaffView : UserControl
{
    public StaffView()
    {
        InitializeComponent();
    }
}
