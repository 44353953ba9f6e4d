using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for ExpensesView.xaml
/// </summary>
public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }
}
