/*
 * Lays out a sold-menu report as a paged FixedDocument of the given size. Local functions share
 * the current page, the running vertical position y and the page list. NewPage draws the title
 * block and column header, Row builds and measures one grid row, and Add places an element on the
 * current page. Rows are stacked downward and start a new page when they would overflow. Footers
 * go on last, once the total page count is known.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Helpers;

/// <summary>Builds a paged fixed document of sold menu report rows for the given page size.</summary>
public static class SoldMenuReportPrinter
{
    /// <summary>
    /// This is the left, top and footer offset; contentWidth subtracts it twice.
    /// </summary>
    private const double Margin = 40;

    public static FixedDocument Create(SoldMenuReportModel report, string shop, string currency, double width, double height)
    {
        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = new Size(width, height);
        // 80 is a 40-unit margin on each side, so a width of 816 leaves 736.
        var contentWidth = width - 80;
        // These are relative column weights, and unknown columns get 1.2. For Item ID, Menu item
        // and Quantity the weights sum to 4.15, so Menu item takes 2.8/4.15 of contentWidth.
        var weights = report.Columns.Select(column => column switch
        {
            "Item ID" => .65,
            "Menu item" => 2.8,
            "Quantity" => .7,
            "Sold price" => 1.1,
            "FOC" => .6,
            _ => 1.2
        }).ToArray();
        List<FixedPage> pages = [];
        FixedPage? page = null;
        var y = 0.0;
        void NewPage()
        {
            page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
            pages.Add(page);
            Add(new TextBlock { Text = shop, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(24, 86, 108)) }, Margin, 40);
            Add(new TextBlock { Text = $"Sold menu · {report.Date} · {currency}", FontSize = 14 }, Margin, 72);
            // Rows start at 104, below the two title lines, and then move past the header's
            // measured height.
            y = 104; var header = Row(report.Columns, true); Add(header, Margin, y); y += header.DesiredSize.Height;
            // A FixedPage must be wrapped in PageContent through IAddChild before it joins the
            // document.
            var content = new PageContent(); ((IAddChild)content).AddChild(page); document.Pages.Add(content);
        }
        Grid Row(IReadOnlyList<string> cells, bool header)
        {
            var grid = new Grid { Width = contentWidth, Background = header ? new SolidColorBrush(Color.FromRgb(35, 66, 82)) : Brushes.White };
            for (var i = 0; i < report.Columns.Count; i++)
            {
                var columnWidth = contentWidth * weights[i] / weights.Sum();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });
                var text = new TextBlock
                {
                    Text = cells.ElementAtOrDefault(i) ?? "",
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11,
                    Padding = new Thickness(6),
                    Foreground = header ? Brushes.White : Brushes.Black,
                    FontWeight = header || string.IsNullOrEmpty(cells.ElementAtOrDefault(0)) ? FontWeights.SemiBold : FontWeights.Normal,
                    TextAlignment = report.Columns[i] is "Quantity" or "Sold price" or "FOC" or "Total" ? TextAlignment.Right : TextAlignment.Left
                };
                var cell = new Border { Child = text, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 1) };
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            // Measuring at a fixed width with unbounded height makes DesiredSize include wrapped
            // text, and the page-break check and y advance rely on it.
            grid.Measure(new Size(contentWidth, double.PositiveInfinity));
            return grid;
        }
        void Add(UIElement element, double left, double top)
        {
            // page is non-null here because NewPage runs before any Add.
            FixedPage.SetLeft(element, left); FixedPage.SetTop(element, top); page!.Children.Add(element);
        }
        NewPage();
        foreach (var row in report.Rows)
        {
            var grid = Row(row, false);
            // This keeps 25 units above the footer line. With a height of 1056 the limit is 991,
            // and a row crossing it moves to a new page.
            if (y + grid.DesiredSize.Height > height - Margin - 25) NewPage();
            Add(grid, Margin, y); y += grid.DesiredSize.Height;
        }
        // Footers are added after all rows so "of N" shows the final page count.
        foreach (var (p, i) in pages.Select((p, i) => (p, i)))
        {
            var footer = new TextBlock { Text = $"Page {i + 1} of {pages.Count}", FontSize = 10 };
            FixedPage.SetLeft(footer, Margin); FixedPage.SetTop(footer, height - Margin); p.Children.Add(footer);
        }
        return document;
    }
}
