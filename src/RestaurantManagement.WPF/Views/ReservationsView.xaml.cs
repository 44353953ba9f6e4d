using System.Windows;
using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for ReservationsView.xaml
/// </summary>
public partial class ReservationsView : UserControl
{
    public ReservationsView()
    {
        InitializeComponent();
    }
}
