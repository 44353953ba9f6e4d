/*
 * Switches the shell by window width between two layouts: a desktop layout with a 240-wide sidebar
 * and a mobile layout with a top bar. The width is checked on load and on every size change. The
 * controls are rewritten only when the width crosses MobileBreakpoint.
 */
using System.Windows;
using System.Windows.Controls;
using RestaurantManagement.WPF.Services;
using RestaurantManagement.WPF.ViewModels;

namespace RestaurantManagement.WPF.Views;

public partial class MainWindow : Window
{
    private const double MobileBreakpoint = 720;
    /// <summary>
    /// This starts false, so a first width of 720 or more rewrites nothing and the layout stays as
    /// it was.
    /// </summary>
    private bool _isMobileLayout;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateResponsiveLayout(ActualWidth);
    }

    private void RootLayout_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout(e.NewSize.Width);
    }

    private void UpdateResponsiveLayout(double width)
    {
        // The comparison is strictly less-than, so 719 is mobile and 720 is desktop.
        var isMobile = width < MobileBreakpoint;
        if (isMobile == _isMobileLayout)
        {
            return;
        }

        _isMobileLayout = isMobile;

        if (_isMobileLayout)
        {
            Sidebar.Visibility = Visibility.Collapsed;
            SidebarColumn.Width = new GridLength(0);
            MobileTopBar.Visibility = Visibility.Visible;
            DesktopHeader.Visibility = Visibility.Collapsed;
            ContentScrollViewer.Padding = new Thickness(12);
            ContentScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // With the sidebar and header hidden, the content moves to row 1 under the top bar.
            // Desktop puts it back in row 0, spanning both rows.
            Grid.SetRow(MainContentHost, 1);
            Grid.SetRowSpan(MainContentHost, 1);
            // The notification popup is attached to the bell that is visible in this layout. Its
            // offset and width are set to match the narrower panel.
            NotificationPopup.PlacementTarget = MobileNotificationBellButton;
            NotificationPopup.HorizontalOffset = -330;
            NotificationPanel.Width = 360;
        }
        else
        {
            Sidebar.Visibility = Visibility.Visible;
            SidebarColumn.Width = new GridLength(240);
            MobileTopBar.Visibility = Visibility.Collapsed;
            DesktopHeader.Visibility = Visibility.Visible;
            ContentScrollViewer.Padding = new Thickness(25, 20, 25, 20);
            ContentScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Grid.SetRow(MainContentHost, 0);
            Grid.SetRowSpan(MainContentHost, 2);
            NotificationPopup.PlacementTarget = NotificationBellButton;
            NotificationPopup.HorizontalOffset = -410;
            NotificationPanel.Width = 470;
        }
    }
}
