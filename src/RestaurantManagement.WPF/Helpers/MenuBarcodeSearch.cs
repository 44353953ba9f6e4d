using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Helpers;

/// <summary>Matches POS menu barcode scans to catalog items.</summary>
public static class MenuBarcodeSearch
{
    /// <summary>
    /// Returns the first item whose <see cref="MenuItemModel.Barcode"/> equals the trimmed search (case-insensitive).
    /// Returns <c>null</c> when no barcode matches (caller may use name search instead).
    /// </summary>
    public static MenuItemModel? Find(IEnumerable<MenuItemModel> items, string input)
    {
        // Both the scan and each stored barcode are trimmed, so stray scanner whitespace or a
        // trailing newline still matches.
        var barcode = input.Trim();
        // A blank or all-whitespace scan matches nothing, even items whose barcode is empty.
        if (barcode.Length == 0)
            return null;

        // Items with no barcode are skipped; on duplicate barcodes the first in enumeration order
        // wins.
        return items.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(item.Barcode)
            && string.Equals(item.Barcode.Trim(), barcode, StringComparison.OrdinalIgnoreCase));
    }
}
