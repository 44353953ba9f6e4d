/*
 * Prints a receipt for one order. PrintOrder opens the print dialog first and only continues if
 * the user confirms. It then builds a FlowDocument with CreateReceiptDocument, sizes it to the
 * printer's printable area and sends its paginator to the chosen printer. The receipt has a
 * header, the order details, one table row per order item, and the order total.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Helpers;

public static class PrintHelper
{
    public static void PrintOrder(OrderModel order)
    {
        // A null order returns before any dialog is shown.
        if (order == null) return;

        var printDialog = new PrintDialog();
        // ShowDialog returns bool?, so cancelling or closing the dialog gives false or null, and
        // then nothing is built or printed.
        if (printDialog.ShowDialog() == true)
        {
            FlowDocument doc = CreateReceiptDocument(order);
            
            // Set page size to match printer
            doc.PageHeight = printDialog.PrintableAreaHeight;
            doc.PageWidth = printDialog.PrintableAreaWidth;
            doc.PagePadding = new Thickness(50);
            doc.ColumnGap = 0;
            // Making the column as wide as the printable area keeps the FlowDocument in a single
            // column instead of splitting the page into several columns.
            doc.ColumnWidth = printDialog.PrintableAreaWidth;

            // FlowDocument implements IDocumentPaginatorSource, and its paginator breaks the
            // content into pages of the height set above.
            IDocumentPaginatorSource idpSource = doc;
            // The job name includes the order id, so order 42 prints as "Order_42_Receipt".
            printDialog.PrintDocument(idpSource.DocumentPaginator, $"Order_{order.Id}_Receipt");
        }
    }

    private static FlowDocument CreateReceiptDocument(OrderModel order)
    {
        var doc = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 12,
            TextAlignment = TextAlignment.Left
        };

        // Header
        var header = new Paragraph(new Run("RESTAURANT MANAGEMENT SYSTEM"))
        {
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
        doc.Blocks.Add(header);

        // Order Info
        var info = new Paragraph();
        info.Inlines.Add(new Bold(new Run($"Order #: {order.Id}\n")));
        // Takeaway orders print a service line and no table. Other orders print both TableId and
        // TableNumber.
        info.Inlines.Add(new Run(order.IsTakeaway
            ? "Service: Takeaway\n"
            : $"Table: {order.TableId} (Table {order.TableNumber})\n"));
        // The date is written as month/day/year with 24-hour time.
        info.Inlines.Add(new Run($"Date: {order.CreatedAt:MM/dd/yyyy HH:mm}\n"));
        info.Inlines.Add(new Run(new string('-', 40)));
        doc.Blocks.Add(info);

        // Items Table
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 10, 0, 10)
        };
        // These are fixed widths totalling 410 units, so they do not scale with the printable
        // width set in PrintOrder.
        table.Columns.Add(new TableColumn { Width = new GridLength(200) }); // Item
        table.Columns.Add(new TableColumn { Width = new GridLength(50) });  // Qty
        table.Columns.Add(new TableColumn { Width = new GridLength(80) });  // Price
        table.Columns.Add(new TableColumn { Width = new GridLength(80) });  // Total

        var group = new TableRowGroup();
        
        // Table Header
        var headerRow = new TableRow { FontWeight = FontWeights.Bold };
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Item"))));
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Qty"))));
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Price"))));
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run("Total"))));
        group.Rows.Add(headerRow);

        // Table Items
        foreach (var item in order.OrderItems)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(item.MenuItemName))));
            row.Cells.Add(new TableCell(new Paragraph(new Run(item.Quantity.ToString()))));
            // N2 gives two decimals with culture group separators, and the "$" is a literal for
            // every culture; 1234.5 prints as "$1,234.50" under en-US.
            row.Cells.Add(new TableCell(new Paragraph(new Run($"${item.UnitPrice:N2}"))));
            row.Cells.Add(new TableCell(new Paragraph(new Run($"${item.Subtotal:N2}"))));
            group.Rows.Add(row);
        }

        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        // Totals
        var totals = new Paragraph();
        totals.Inlines.Add(new Run(new string('-', 40) + "\n"));
        // The printed total comes from order.TotalAmount, not from summing the item subtotals
        // above.
        totals.Inlines.Add(new Bold(new Run($"TOTAL: ${order.TotalAmount:N2}")) { FontSize = 16 });
        totals.Inlines.Add(new Run("\n\nThank you for dining with us!\n"));
        totals.TextAlignment = TextAlignment.Center;
        doc.Blocks.Add(totals);

        return doc;
    }
}
