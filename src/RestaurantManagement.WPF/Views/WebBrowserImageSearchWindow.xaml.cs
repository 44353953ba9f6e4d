/*
 * Lets the user browse an image search page in an embedded browser and hand back one picture
 * address, pasted by hand, as the dialog's result. The search box starts with the given query, and
 * the first search waits for Loaded. The button and the Enter key rerun the search with whatever
 * the box holds. Accepting checks the pasted address and closes with DialogResult true, while
 * cancelling clears SelectedImageUrl and closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace RestaurantManagement.WPF.Views;

/// <summary>
/// Interaction logic for WebBrowserImageSearchWindow.xaml
/// </summary>
public partial class WebBrowserImageSearchWindow : Window
{
    private const string SearchAddress = "https://www.bing.com/images/search?q=";

    /// <summary>
    /// The picture address the user accepted; null when the dialog was cancelled.
    /// </summary>
    public string? SelectedImageUrl { get; private set; }

    public WebBrowserImageSearchWindow(string query)
    {
        InitializeComponent();
        SearchBox.Text = query;
        // The browser navigates once it is on screen.
        Loaded += (_, _) => Search(query);
    }

    private void Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        try
        {
            // Trimming and escaping keep spaces, '&' or '#' in the query inside the q parameter.
            Browser.Navigate(new Uri(SearchAddress + Uri.EscapeDataString(query.Trim())));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open the image search: {ex.Message}", "Web Image Search",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        Search(SearchBox.Text);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Search(SearchBox.Text);
            e.Handled = true;
        }
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        var url = ImageUrlBox.Text.Trim();

        // Only a data:image URL or an absolute http/https address is accepted.
        var isDataImage = url.StartsWith("data:image", StringComparison.OrdinalIgnoreCase);
        var isWebAddress = Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                           (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        if (!isDataImage && !isWebAddress)
        {
            MessageBox.Show("Paste a picture address starting with http://, https:// or data:image.",
                "Web Image Search", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedImageUrl = url;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        SelectedImageUrl = null;
        DialogResult = false;
    }
}
