using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for InventoryView.xaml
/// </summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
    }
}
