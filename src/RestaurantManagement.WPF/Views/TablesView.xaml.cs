using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for TablesView.xaml
/// </summary>
public partial class TablesView : UserControl
{
    public TablesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows a small modal editor for a table's or floor's name. The floor list is shown only when
    /// floors are given. Returns the trimmed name and the chosen floor id (or the given floorId when
    /// no floor is chosen), or null when the editor is cancelled.
    /// </summary>
    public static (string name, int floorId)? ShowLocationEditor(
        string title, string name, IEnumerable<FloorModel>? floors, int floorId = 0)
    {
        // The owner is read before the dialog is created, because a new window becomes
        // MainWindow when there is none yet.
        var owner = Application.Current?.MainWindow;

        var nameBox = new TextBox { Text = name, MinWidth = 240, Margin = new Thickness(0, 2, 0, 8) };
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "Name" });
        panel.Children.Add(nameBox);

        ComboBox? floorBox = null;
        if (floors is not null)
        {
            floorBox = new ComboBox
            {
                ItemsSource = floors.ToList(),
                DisplayMemberPath = "Name",
                SelectedValuePath = "Id",
                SelectedValue = floorId,
                Margin = new Thickness(0, 2, 0, 8)
            };
            panel.Children.Add(new TextBlock { Text = "Floor" });
            panel.Children.Add(floorBox);
        }

        var okButton = new Button
        {
            Content = "OK", IsDefault = true, MinWidth = 70,
            Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4)
        };
        var cancelButton = new Button
        {
            Content = "Cancel", IsCancel = true, MinWidth = 70,
            Padding = new Thickness(10, 4, 10, 4)
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Title = title,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        if (owner is not null && !ReferenceEquals(owner, dialog) && owner.IsLoaded)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // OK with an empty name does nothing; the dialog stays open.
        okButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nameBox.Text)) return;
            dialog.DialogResult = true;
        };
        dialog.Loaded += (_, _) =>
        {
            nameBox.Focus();
            nameBox.SelectAll();
        };

        if (dialog.ShowDialog() != true) return null;

        var chosenFloorId = floorBox?.SelectedValue is int selectedId ? selectedId : floorId;
        return (nameBox.Text.Trim(), chosenFloorId);
    }
}

/// <summary>
/// Builds the "Status|orderId" command parameter for order status buttons: the bound value is the
/// order id and the converter parameter is the status, so "Ready" and 42 give "Ready|42".
/// </summary>
public class OrderStatusParameterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return $"{parameter}|{value}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
