/*
 * Picks a solid brush for an order status string. The status is lowercased first, so "Pending" and
 * "PENDING" get the same colour; null, empty or unknown statuses get the grey default.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RestaurantManagement.WPF.Helpers
{
    public class StatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string? status = value as string;
            string s = (status ?? string.Empty).ToLower();

            // Ready and served share one colour. Each call builds a new brush instead of reusing a
            // shared one.
            return s switch
            {
                "pending" => new SolidColorBrush(Color.FromRgb(253, 203, 110)),    // Orange-yellow
                "inprogress" => new SolidColorBrush(Color.FromRgb(9, 132, 227)),    // Blue
                "ready" => new SolidColorBrush(Color.FromRgb(0, 184, 148)),    // Teal/Green
                "served" => new SolidColorBrush(Color.FromRgb(0, 184, 148)),    // Teal/Green
                "completed" => new SolidColorBrush(Color.FromRgb(45, 52, 54)),    // Dark/Black
                "cancelled" => new SolidColorBrush(Color.FromRgb(214, 48, 49)),    // Red
                _ => new SolidColorBrush(Color.FromRgb(99, 110, 114))       // Grey
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
