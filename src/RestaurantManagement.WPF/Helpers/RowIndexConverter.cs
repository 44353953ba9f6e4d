/*
 * Shows a DataGrid row's 1-based position as text, given either the row or any element inside it.
 * It walks up the visual tree to the nearest DataGridRow, gets the DataGrid that owns it, and asks
 * that grid's container generator for the row's index. If any of these lookups fails, the result
 * is an empty string. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;

namespace RestaurantManagement.WPF.Helpers
{
    public partial class RowIndexConverter : IValueConverter
    {
        // value = DependencyObject OR DataGridRow
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DependencyObject? d = value as DependencyObject;

            if (d != null)
            {
                // Get DataGridRow from parent if not a row
                DataGridRow? row = d as DataGridRow;
                if (row == null)
                    row = FindParent<DataGridRow>(d);

                if (row != null)
                {
                    DataGrid? grid =
                        ItemsControl.ItemsControlFromItemContainer(row) as DataGrid;

                    if (grid != null)
                    {
                        int index = grid.ItemContainerGenerator
                            .IndexFromContainer(row);
                        // IndexFromContainer gives -1 for a row this grid does not currently own,
                        // so such a row shows blank rather than "0".
                        if (index < 0) return "";
                        // The index is zero-based, so the first row (index 0) shows "1".
                        return (index + 1).ToString();
                    }
                }
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The search starts at the child's parent, so the child itself is never matched. It
        /// returns null once it passes the root without finding a T.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
