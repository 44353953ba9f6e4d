/*
 * Code-behind for the reports view; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace RestaurantManagement.WPF.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }

    }
}
