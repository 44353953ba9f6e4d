/*
 * Builds a narrow FlowDocument for a receipt printer and prints it. GenerateReceipt stacks blocks
 * in a fixed order: a header (logo, shop name, address and phone for the customer copy, or a
 * banner for the kitchen copy), order details, an item table, notes, and for the customer copy a
 * totals section computed from items, expenses, charges, discount and tax. MakePara, MakeCell,
 * MakeHeaderCell and Separator give every block black text, zero margins and set line heights.
 * Print resets the page geometry on whatever document it gets, then paginates it to a named or
 * default queue.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.Services
{
    public class ReceiptService
    {
        /// <summary>
        /// Widths are WPF device-independent units: LeftPadding 4 + ContentWidth 260 + RightPadding
        /// 16 = 280.
        /// </summary>
        public const double ReceiptWidth = 280;
        private const double LeftPadding = 4;
        private const double RightPadding = 16;
        private const double ContentWidth = 260;
        private const double BodyFontSize = 10.8;
        private const double SmallFontSize = 9.8;
        private const double ItemFontSize = 10.2;

        /// <summary>
        /// Non-bold paragraphs are still SemiBold, matching the document default. LineHeight is 1.5
        /// times the font size, so 10.8 gives 16.2.
        /// </summary>
        private static Paragraph MakePara(
            string text,
            double fontSize = BodyFontSize,
            bool bold = false,
            TextAlignment align = TextAlignment.Left)
        {
            Inline run = bold
                ? new Bold(new Run(text))
                : new Run(text);

            // Only the bold wrapper gets an explicit size; a plain run takes its size from the
            // paragraph.
            if (bold)
            {
                run.FontSize = fontSize;
            }

            Paragraph p = new Paragraph(run);
            p.FontSize = fontSize;
            p.FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold;
            p.Foreground = Brushes.Black;
            p.TextAlignment = align;
            p.Margin = new Thickness(0);
            p.Padding = new Thickness(0);
            p.LineHeight = fontSize * 1.5;
            return p;
        }

        /// <summary>
        /// Draws a black bar 1.4 units tall across the full 260-unit content width, with 7 units of
        /// space above and below.
        /// </summary>
        private static Block Separator()
        {
            return new BlockUIContainer(new Border
            {
                Width = ContentWidth,
                Height = 1.4,
                Background = Brushes.Black,
                HorizontalAlignment = HorizontalAlignment.Left
            })
            {
                Margin = new Thickness(0, 7, 0, 7)
            };
        }

        public FlowDocument GenerateReceipt(OrderModel order, SettingModel settings, bool isKitchen = false)
        {
            // WPF reads the comma-separated family names as a fallback chain, taking glyphs from
            // later families when earlier ones lack them.
            FlowDocument doc = new FlowDocument
            {
                PageWidth = ReceiptWidth,
                PagePadding = new Thickness(LeftPadding, 10, RightPadding, 10),
                ColumnWidth = ContentWidth,
                FontFamily = new FontFamily("Consolas, Myanmar Text, Courier New"),
                FontSize = BodyFontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Left
            };

            if (!isKitchen)
            {
                if (!string.IsNullOrEmpty(settings.LogoUrl))
                {
                    // Any failure while resolving or loading the logo is swallowed, so the receipt
                    // is still produced, just without a logo.
                    try
                    {
                        ImageCacheService cacheService = new ImageCacheService();
                        string localLogoPath = cacheService.GetLocalPath(settings.LogoUrl);
                        Image logo = new Image
                        {
                            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(localLogoPath, UriKind.RelativeOrAbsolute)),
                            Width = 72,
                            HorizontalAlignment = HorizontalAlignment.Center
                        };
                      doc.Blocks.Add(
    new BlockUIContainer(logo) { Margin = new Thickness(0, 0, 0, 6) });
                    }
                    catch
                    {
                        // Image load fail — skip
                    }
                }
// A null shop name prints as "RESTAURANT". An empty name is not replaced.
var shopNameParagraph = new Paragraph(
    new Bold(new Run((settings.ShopName ?? "Restaurant").ToUpper()))
)
{
    FontSize = 14.5,
    TextAlignment = TextAlignment.Center,
    Foreground = Brushes.Black,
    Margin = new Thickness(0),
    Padding = new Thickness(0),
    LineHeight = 21
};

doc.Blocks.Add(shopNameParagraph);
                if (!string.IsNullOrEmpty(settings.ShopAddress))
                    doc.Blocks.Add(MakePara(settings.ShopAddress, SmallFontSize, align: TextAlignment.Center));

                if (!string.IsNullOrEmpty(settings.ShopPhone))
                    doc.Blocks.Add(MakePara("Tel: " + settings.ShopPhone, SmallFontSize, align: TextAlignment.Center));
            }
            else
            {
                doc.Blocks.Add(MakePara("=== KITCHEN ORDER ===", 14, true, TextAlignment.Center));
            }

            doc.Blocks.Add(Separator());

            // This is the time of printing, not the time the order was placed.
            doc.Blocks.Add(MakePara($"Date  : {DateTime.Now:dd/MM/yyyy HH:mm}", BodyFontSize));
            doc.Blocks.Add(MakePara($"Order : #{order.Id}", BodyFontSize));
            // Takeaway takes precedence. Otherwise the table name is used, falling back to the
            // table number when the name is blank.
            doc.Blocks.Add(MakePara(order.IsTakeaway ? "Service : Takeaway" : $"Table : {(string.IsNullOrWhiteSpace(order.TableName) ? order.TableNumber.ToString() : order.TableName)}", BodyFontSize, bold: true));

            doc.Blocks.Add(Separator());

            Table table = new Table
            {
                CellSpacing = 0,
                Margin = new Thickness(0),
                FontSize = ItemFontSize
            };

            // Column widths add up to ContentWidth in both layouts: 138 + 42 + 80 = 260 for the
            // customer copy, and 218 + 42 = 260 for the kitchen copy.
            table.Columns.Add(new TableColumn { Width = new GridLength(isKitchen ? 218 : 138) });
            table.Columns.Add(new TableColumn { Width = new GridLength(42) });
            if (!isKitchen)
                table.Columns.Add(new TableColumn { Width = new GridLength(80) });

            TableRowGroup rowGroup = new TableRowGroup();

            // Header row
            if (!isKitchen)
            {
                TableRow headerRow = new TableRow { FontWeight = System.Windows.FontWeights.Bold };
                headerRow.Cells.Add(MakeHeaderCell("Item", TextAlignment.Left));
                headerRow.Cells.Add(MakeHeaderCell("Qty", TextAlignment.Center));
                headerRow.Cells.Add(MakeHeaderCell("Total", TextAlignment.Right));
                rowGroup.Rows.Add(headerRow);
            }

            // The kitchen copy lists order items exactly as stored. The customer copy first passes
            // them through InvoiceLines.Combine.
            var lines = isKitchen ? order.OrderItems : RestaurantManagement.Shared.Models.InvoiceLines.Combine(order.OrderItems);
            foreach (var item in lines)
            {
                TableRow row = new TableRow();

                row.Cells.Add(MakeCell($"{item.MenuItemName}{(item.IsFoc ? " · FOC" : "")}", TextAlignment.Left));
                // The quantity flag renders the number bold at 15 (10.2 + 4.8), so it stands out
                // from the item name.
                row.Cells.Add(MakeCell($"{item.Quantity}", TextAlignment.Center, quantity: true));
                if (!isKitchen)
                    row.Cells.Add(MakeCell(FormatMoney(item.Subtotal, settings.CurrencySymbol), TextAlignment.Right));

                rowGroup.Rows.Add(row);

                if (!string.IsNullOrEmpty(item.SpecialInstructions))
                {
                    TableRow instRow = new TableRow();
                    Paragraph para = new Paragraph(new Run($"  * {item.SpecialInstructions}"))
                    {
                        Foreground = Brushes.Black,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        FontSize = SmallFontSize,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        LineHeight = 14
                    };
                    // The instruction row spans every column: 2 on the kitchen copy, 3 on the
                    // customer copy.
                    TableCell instCell = new TableCell(para)
                    {
                        ColumnSpan = isKitchen ? 2 : 3
                    };
                    instRow.Cells.Add(instCell);
                    rowGroup.Rows.Add(instRow);
                }
            }

            table.RowGroups.Add(rowGroup);
            doc.Blocks.Add(table);

            if (!string.IsNullOrWhiteSpace(order.Notes))
            {
                doc.Blocks.Add(Separator());
                // Notes are always bold. The kitchen copy uses a size of 11.8 instead of 10.8.
                doc.Blocks.Add(MakePara("ORDER NOTES: " + order.Notes.Trim(), isKitchen ? BodyFontSize + 1 : BodyFontSize, true, TextAlignment.Left));
            }

            if (!isKitchen)
            {
                doc.Blocks.Add(Separator());

                // The subtotal is summed over the raw order items, not over the combined lines
                // printed above.
                decimal subtotalForInvoice = order.OrderItems.Sum(item => item.Subtotal);
                decimal expenseTotal = order.Expenses.Sum(expense => expense.Amount);
                // Example: a subtotal of 125.50 with a 10% discount gives 12.55. The taxable
                // amount is 125.50 − 12.55 = 112.95 with no extras. At 5% tax that is 5.6475,
                // which rounds to 5.65, for a total of 118.60.
                decimal discountAmount = Math.Round((subtotalForInvoice * order.DiscountPercent) / 100m, 2, MidpointRounding.AwayFromZero);
                // The order's own tax rate, when set, overrides the shop setting, and either is
                // clamped to the range 0–100.
                decimal taxRate = Math.Clamp(order.TaxRate ?? settings.TaxRate, 0m, 100m);
                // The tax base is floored at zero, so a discount or negative charges larger than
                // the rest cannot produce negative tax.
                decimal taxableAmount = Math.Max(0m, subtotalForInvoice - discountAmount + expenseTotal + order.TableCharge + order.ServiceCharge + order.DeliveryFee);
                decimal taxAmount = Math.Round((taxableAmount * taxRate) / 100m, 2, MidpointRounding.AwayFromZero);
                // A held ticket may already have totals; show the live operational bill while it remains unsettled.
                decimal finalTotal = order.Status == "Completed" || order.PaidAt.HasValue ? order.TotalAmount : taxableAmount + taxAmount;

                // The breakdown lines are always recomputed here; only the TOTAL line switches to
                // the stored amount for completed or paid orders.
                doc.Blocks.Add(MakePara("Subtotal : " + FormatMoney(subtotalForInvoice, settings.CurrencySymbol), BodyFontSize, false, TextAlignment.Right));
                foreach (OrderExpenseModel expense in order.Expenses)
                {
                    doc.Blocks.Add(MakePara($"{expense.Description} : {FormatMoney(expense.Amount, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                }
                // Zero charges and a zero discount are left off the receipt, but the tax line
                // always prints, even at 0%.
                if (order.TableCharge != 0) doc.Blocks.Add(MakePara($"Table charge : {FormatMoney(order.TableCharge, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                if (order.ServiceCharge != 0) doc.Blocks.Add(MakePara($"Service charge : {FormatMoney(order.ServiceCharge, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                if (order.DeliveryFee != 0) doc.Blocks.Add(MakePara($"Delivery fee : {FormatMoney(order.DeliveryFee, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                // The "0.##" format drops trailing zeros, so 12.50 prints as "12.5%".
                if (discountAmount != 0) doc.Blocks.Add(MakePara($"Discount ({order.DiscountPercent:0.##}%) : -{FormatMoney(discountAmount, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                doc.Blocks.Add(MakePara($"Tax ({taxRate:0.##}%) : {FormatMoney(taxAmount, settings.CurrencySymbol)}", BodyFontSize, false, TextAlignment.Right));
                Paragraph totalPara = new Paragraph(
                    new Bold(new Run("TOTAL    : " + FormatMoney(finalTotal, settings.CurrencySymbol))))
                {
                    FontSize = 14.0,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(0, 3, 0, 0),
                    Padding = new Thickness(0),
                    LineHeight = 20
                };
                doc.Blocks.Add(totalPara);

                doc.Blocks.Add(Separator());
                doc.Blocks.Add(MakePara("THANK YOU! PLEASE COME AGAIN.", BodyFontSize, true, TextAlignment.Center));
            }

            return doc;
        }

        private static TableCell MakeCell(string text, TextAlignment align, bool quantity = false)
        {
            Paragraph para = new Paragraph(new Run(text))
            {
                TextAlignment = align,
                FontWeight = quantity ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                Foreground = Brushes.Black,
                Margin = new Thickness(0),
                Padding = new Thickness(0, 1, 0, 1),
                FontSize = quantity ? ItemFontSize + 4.8 : ItemFontSize,
                LineHeight = quantity ? 21 : 16
            };
            return new TableCell(para);
        }

        private static string FormatMoney(decimal amount, string currencySymbol)
        {
            // N2 uses the current culture's separators, e.g. "1,234.50 $" in en-US. TrimEnd
            // removes the trailing space when the symbol is empty or null.
            return $"{amount:N2} {currencySymbol}".TrimEnd();
        }

        /// <summary>
        /// A header cell is a normal cell with a 1-unit bottom rule and 3 units of space beneath
        /// it.
        /// </summary>
        private static TableCell MakeHeaderCell(string text, TextAlignment align)
        {
            TableCell cell = MakeCell(text, align);
            cell.BorderBrush = Brushes.Black;
            cell.BorderThickness = new Thickness(0, 0, 0, 1);
            cell.Padding = new Thickness(0, 1, 0, 3);
            return cell;
        }

        /// <summary>
        /// PrintDocument prints without showing the dialog. With no printer name, the dialog's
        /// default queue is used.
        /// </summary>
        public void Print(FlowDocument doc, string printerName)
        {
            PrintDialog printDialog = new PrintDialog();
            if (!string.IsNullOrEmpty(printerName))
            {
                try
                {
                    var server = new LocalPrintServer();
                    printDialog.PrintQueue = server.GetPrintQueue(printerName);
                }
                catch (Exception ex)
                {
                    // A lookup failure is rethrown with the printer name in the message and the
                    // original exception kept as the inner exception.
                    throw new InvalidOperationException($"Printer '{printerName}' is unavailable. Check Settings and retry the saved ticket.", ex);
                }
            }

            // A 2000-unit page height keeps a receipt of up to that length on a single page;
            // anything longer continues onto further pages.
            doc.PageHeight = 2000;
            doc.PageWidth = ReceiptWidth;
            doc.PagePadding = new Thickness(LeftPadding, 10, RightPadding, 10);
            doc.ColumnWidth = ContentWidth;
            IDocumentPaginatorSource idpSource = doc;
            printDialog.PrintDocument(idpSource.DocumentPaginator, "Receipt");
        }
    }
}
