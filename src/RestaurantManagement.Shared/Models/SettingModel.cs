/*
 * Holds shop-wide settings as one SQLite-keyed record: shop details, currency and tax, approval
 * flag, connection string, printers and language, with built-in defaults for name, symbol and
 * language.
 */
using SQLite;

namespace RestaurantManagement.Shared.Models;

/// <summary>
/// Singleton settings record — Id is always 1.
/// </summary>
public class SettingModel
{
    /// <summary>
    /// Nothing in this class assigns 1; a new instance has Id 0 until it is set.
    /// </summary>
    [PrimaryKey]
    public int       Id                  { get; set; }   // always 1
    public string    ShopName            { get; set; } = "Restaurant System";
    public string? ShopAddress { get; set; }
    public string? ShopPhone { get; set; }
    public string? LogoUrl { get; set; }
    public string    CurrencySymbol      { get; set; } = "$";
    public decimal TaxRate { get; set; }
    public bool AutoApproveRequests { get; set; }
    public string?   ConnectionString    { get; set; }
    public string?   FrontPrinterName    { get; set; }
    public string? KitchenPrinterName { get; set; }
    /// <summary>
    /// A separate string beside the single KitchenPrinterName; its format is not parsed here.
    /// </summary>
    public string? KitchenPrinterNames { get; set; }
    public string    Language            { get; set; } = "en-US";
}
