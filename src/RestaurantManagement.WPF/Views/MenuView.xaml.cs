using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for MenuView.xaml
/// </summary>
public partial class MenuView : UserControl
{
    public MenuView()
    {
        InitializeComponent();
    }
}
