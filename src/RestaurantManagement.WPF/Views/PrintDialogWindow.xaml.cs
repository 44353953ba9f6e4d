/*
 * Lets staff adjust an order's charges, preview its receipt, print receipts and kitchen tickets,
 * and confirm checkout. The constructor sets titles and buttons from the order's state, and fills
 * and locks the charge boxes for paid orders. Once loaded, printers are listed and the preview is
 * rendered, and every charge edit re-renders it from a copy of the order. Confirming checkout does
 * not change the order itself. It validates the boxes, asks for confirmation, stores the results
 * in CheckoutDetails, PrintAfterCheckout and CheckedOut, and closes, so the caller reads those
 * properties after the window returns.
 */
using RestaurantManagement.Shared.Models;
using RestaurantManagement.WPF.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RestaurantManagement.WPF.Views
{
    /// <summary>
    /// A row in the kitchen printer checklist, selected at first from saved settings and then
    /// toggled by KitchenPrinterCheckBox_Click.
    /// </summary>
    public sealed class KitchenPrinterChoice
    {
        public bool IsSelected { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public partial class PrintDialogWindow : Window
    {
        private readonly OrderModel _order;
        private readonly SettingModel _settings;
        private readonly System.Collections.ObjectModel.ObservableCollection<KitchenPrinterChoice> _kitchenPrinters = new();
        private readonly ReceiptService _receiptService;
        private FlowDocument? _receiptDoc;
        private readonly bool _payFirst;

        /// <summary>
        /// Set to true only by a validated and confirmed ConfirmCheckout, so it stays false when
        /// the window is cancelled or closed.
        /// </summary>
        public bool CheckedOut { get; private set; }
        public bool PrintAfterCheckout { get; private set; }
        /// <summary>
        /// Stays an empty model unless checkout is confirmed.
        /// </summary>
        public CheckoutOrderModel CheckoutDetails { get; private set; } = new();

        public PrintDialogWindow(OrderModel order, SettingModel settings, bool payFirst = false)
        {
            InitializeComponent();
            _order = order;
            _payFirst = payFirst;
            _settings = settings;
            // The delivery fee is shown only for takeaway, and both RenderPreview and
            // ConfirmCheckout also zero it for other orders.
            DeliveryFeeLabel.Visibility = DeliveryFeeBox.Visibility = order.IsTakeaway ? Visibility.Visible : Visibility.Collapsed;
            _receiptService = new ReceiptService();
            // Current culture here, which ParseAmount tries first, so the default rate round-trips
            // regardless of the user's locale.
            TaxBox.Text = settings.TaxRate.ToString(CultureInfo.CurrentCulture);

            // These branches run in order and later matches overwrite earlier text, so a paid
            // order opened with payFirst ends up titled as a paid order.
            if (_order.Status == "CheckoutRequested")
            {
                Title = "Approve Checkout & Print Receipt";
                BtnCheckout.Content = "Approve & Print Receipt";
            }

            if (order.IsTakeaway && order.Id == 0)
            {
                Title = "Takeaway checkout & print";
                BtnCheckout.Content = "Place takeaway & print receipt";
                // Hiding the checkout-only button means a new takeaway or pay-first order can only
                // be confirmed with printing.
                BtnCheckoutOnly.Visibility = Visibility.Collapsed;
            }

            if (payFirst)
            {
                Title = "Pay first";
                BtnCheckout.Content = "Payment received & print";
                BtnCheckoutOnly.Visibility = Visibility.Collapsed;
            }

            // A paid order shows its stored charges and disables all five boxes, so checkout
            // resubmits the values already recorded, with a missing tax rate shown as 0.
            if (order.PaidAt.HasValue)
            {
                Title = "Paid order · finish service";
                BtnCheckout.Content = "Finish service & print";
                BtnCheckoutOnly.Content = "Finish service (already paid)";
                TableChargeBox.Text = order.TableCharge.ToString();
                ServiceChargeBox.Text = order.ServiceCharge.ToString();
                DeliveryFeeBox.Text = order.DeliveryFee.ToString();
                DiscountBox.Text = order.DiscountPercent.ToString();
                TaxBox.Text = order.TaxRate.GetValueOrDefault().ToString();
                foreach (var input in new[] { TableChargeBox, ServiceChargeBox, DeliveryFeeBox, DiscountBox, TaxBox })
                    input.IsEnabled = false;
            }

            // Printer loading and rendering wait for Loaded, and CheckoutInputChanged also checks
            // IsLoaded, because the constructor's Text assignments can raise change events before
            // the window is ready.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadPrinters();
            RenderPreview();
        }

        private void LoadPrinters()
        {
            // The placeholder entry is mapped back to an empty name by GetSelectedFrontPrinter and
            // left out of the kitchen list by Skip(1).
            var printerOptions = new List<string> { "(Default Printer)" };
            try
            {
                // Only the names are kept, so the server and each queue are released at once.
                using var server = new System.Printing.LocalPrintServer();
                foreach (var queue in server.GetPrintQueues(
                    new[] { System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections }))
                    using (queue) printerOptions.Add(queue.FullName);
            }
            catch { }
            FrontPrinterCombo.ItemsSource = printerOptions;
            KitchenPrinterList.ItemsSource = _kitchenPrinters;
            FrontPrinterCombo.SelectedItem = string.IsNullOrEmpty(_settings.FrontPrinterName)
                ? printerOptions[0]
                : _settings.FrontPrinterName;
            // Saved kitchen printer names match case-insensitively, and saved names that are not
            // found on this machine get no row.
            var selectedPrinters = KitchenPrinterSettings.GetPrinterNames(_settings);
            foreach (var printer in printerOptions.Skip(1))
            {
                _kitchenPrinters.Add(new KitchenPrinterChoice
                {
                    Name = printer,
                    IsSelected = selectedPrinters.Contains(printer, StringComparer.OrdinalIgnoreCase)
                });
            }
        }

        private void RenderPreview()
        {
            // Charges come from the text boxes into a separate order, so previewing never changes
            // _order, and unparsable text counts as zero.
            var order = new OrderModel
            {
                Id = _order.Id,
                PaidAt = _order.PaidAt,
                TableName = _order.TableName,
                TableNumber = _order.TableNumber,
                IsTakeaway = _order.IsTakeaway,
                WaiterName = _order.WaiterName,
                CreatedAt = _order.CreatedAt,
                TotalAmount = _order.TotalAmount,
                Notes = _order.Notes,
                OrderItems = _order.OrderItems,
                Expenses = _order.Expenses,
                TableCharge = ParseAmount(TableChargeBox?.Text),
                ServiceCharge = ParseAmount(ServiceChargeBox?.Text),
                DeliveryFee = _order.IsTakeaway ? ParseAmount(DeliveryFeeBox?.Text) : 0,
                DiscountPercent = ParseAmount(DiscountBox?.Text),
                TaxRate = ParseAmount(TaxBox?.Text)
            };
            // Two documents are built from the same order: _receiptDoc is kept for printing, and
            // the second is shown in the viewer with a fixed width and white background.
            _receiptDoc = _receiptService.GenerateReceipt(order, _settings);
            var previewDoc = _receiptService.GenerateReceipt(order, _settings);
            previewDoc.PageWidth = ReceiptService.ReceiptWidth;
            previewDoc.Background = System.Windows.Media.Brushes.White;
            PreviewViewer.Document = previewDoc;
        }

        /// <summary>
        /// Tries the current culture first, then invariant. Empty or invalid text such as "abc"
        /// yields 0, while negative values pass through unchanged, unlike ConfirmCheckout, which
        /// rejects them.
        /// </summary>
        private static decimal ParseAmount(string? text)
            => decimal.TryParse(text, System.Globalization.NumberStyles.Number, CultureInfo.CurrentCulture, out var v) ||
               decimal.TryParse(text, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out v)
                ? v : decimal.Zero;

        private void CheckoutInputChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded) RenderPreview();
        }

        private string GetSelectedFrontPrinter()
        {
            var sel = FrontPrinterCombo.SelectedItem?.ToString() ?? "";
            // The placeholder becomes an empty string for ReceiptService.Print.
            return sel == "(Default Printer)" ? "" : sel;
        }

        private void BtnPrintReceipt_Click(object sender, RoutedEventArgs e)
        {
            PrintReceipt();
        }

        /// <summary>
        /// Prints the document from the last render, so it reflects the box values at the last
        /// edit, and nothing is printed before the first render.
        /// </summary>
        public void PrintReceipt()
        {
            if (_receiptDoc is not null)
                _receiptService.Print(_receiptDoc, GetSelectedFrontPrinter());
        }

        /// <summary>
        /// Builds a fresh document from the given order, such as one returned after checkout,
        /// rather than using the preview.
        /// </summary>
        public void PrintReceipt(OrderModel completedOrder)
        {
            var doc = _receiptService.GenerateReceipt(completedOrder, _settings);
            _receiptService.Print(doc, GetSelectedFrontPrinter());
        }

        private void BtnPrintKitchen_Click(object sender, RoutedEventArgs e)
        {
            var selectedPrinters = _kitchenPrinters.Where(printer => printer.IsSelected).ToList();
            if (selectedPrinters.Count == 0)
            {
                MessageBox.Show("Select at least one kitchen printer.", "Kitchen Printing",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A saved order (Id > 0) needs explicit consent for a full reprint, while an unsaved
            // order (Id 0) prints without asking.
            if (_order.Id > 0 &&
                MessageBox.Show(
                    "Reprint ALL items in this order? This is a replacement ticket, not a new kitchen request.",
                    "Reprint kitchen order", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Each printer gets its own document generated from _order, not from the edited
            // preview copy.
            foreach (var printer in selectedPrinters)
            {
                var kitchenDoc = _receiptService.GenerateReceipt(_order, _settings, isKitchen: true);
                _receiptService.Print(kitchenDoc, printer.Name);
            }
        }

        private void KitchenPrinterCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Ignores any sender that is not a checkbox bound to a KitchenPrinterChoice.
            if (sender is not CheckBox { DataContext: KitchenPrinterChoice printer } checkBox) return;
            printer.IsSelected = checkBox.IsChecked == true;
            // The count includes the box just checked, so with a maximum of 3, checking a fourth
            // pushes the count to 4 and reverts it. Unchecking never reaches the limit test.
            if (printer.IsSelected && _kitchenPrinters.Count(choice => choice.IsSelected) > KitchenPrinterSettings.MaximumPrinters)
            {
                printer.IsSelected = false;
                checkBox.IsChecked = false;
                MessageBox.Show($"You can select up to {KitchenPrinterSettings.MaximumPrinters} kitchen printers.",
                    "Kitchen Printing", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCheckout_Click(object sender, RoutedEventArgs e) => ConfirmCheckout(true);
        private void BtnCheckoutOnly_Click(object sender, RoutedEventArgs e) => ConfirmCheckout(false);

        private void ConfirmCheckout(bool print)
        {
            // In each group, && binds tighter than ||, so a field fails when neither culture
            // parses it or its value is out of range. For example, a discount of "150" parses but
            // fails the 100 limit. The delivery fee box is validated even when hidden.
            if (!decimal.TryParse(TableChargeBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var tableCharge) &&
                !decimal.TryParse(TableChargeBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out tableCharge) ||
                tableCharge < 0 ||
                !decimal.TryParse(ServiceChargeBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var serviceCharge) &&
                !decimal.TryParse(ServiceChargeBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out serviceCharge) ||
                serviceCharge < 0 ||
                !decimal.TryParse(DeliveryFeeBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var deliveryFee) &&
                !decimal.TryParse(DeliveryFeeBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out deliveryFee) ||
                deliveryFee < 0 ||
                !decimal.TryParse(DiscountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var discount) &&
                !decimal.TryParse(DiscountBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out discount) ||
                discount < 0 || discount > 100 ||
                !decimal.TryParse(TaxBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var tax) &&
                !decimal.TryParse(TaxBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out tax) ||
                tax < 0 || tax > 100)
            {
                MessageBox.Show("Enter non-negative charges and discount/tax rates from 0 to 100%.",
                    "Checkout", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Pay-first is checked before already-paid, so a paid order opened with payFirst still
            // gets the payment message.
            var confirmationText = _payFirst
                ? "Confirm payment has been received? The order will remain open for preparation."
                : _order.PaidAt.HasValue
                    ? $"Finish service for paid order #{_order.Id}? No additional payment or inventory deduction will occur."
                : $"Complete order #{_order.Id}? This will record payment and deduct inventory.";
            if (MessageBox.Show(confirmationText, "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Only a saved order sends its revision, so a new takeaway with Id 0 sends null, and
            // the fee is zeroed again for orders that are not takeaway.
            CheckoutDetails = new CheckoutOrderModel
            {
                ExpectedRevision = _order.Id > 0 ? _order.Revision : null,
                TableCharge = tableCharge,
                ServiceCharge = serviceCharge,
                DeliveryFee = _order.IsTakeaway ? deliveryFee : 0,
                DiscountPercent = discount,
                TaxRate = tax
            };
            PrintAfterCheckout = print;
            CheckedOut = true;
            // Closing with the flags set is the only result. The caller acts on CheckedOut and
            // PrintAfterCheckout.
            Close();
        }

        /// <summary>
        /// Closes without setting CheckedOut, leaving it false.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
