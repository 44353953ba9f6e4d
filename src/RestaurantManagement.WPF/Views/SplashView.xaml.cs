using System.Windows;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for SplashView.xaml
/// </summary>
public partial class SplashView : Window
{
    public SplashView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows a startup step and how far startup has come, from 0 to 100 percent.
    /// </summary>
    public void UpdateStatus(string message, int percent)
    {
        StatusText.Text = message;
        LoadingProgress.Value = Math.Clamp(percent, 0, 100);
    }
}
