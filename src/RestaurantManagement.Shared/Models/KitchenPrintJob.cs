/*
 * Persists a kitchen print job in SQLite keyed by notification id, with the order, settings,
 * target printers and printers already sent to kept as JSON text.
 */
using SQLite;

namespace RestaurantManagement.Shared.Models;

/// <summary>
/// Durable kitchen print job.
/// </summary>
public class KitchenPrintJob
{
    [PrimaryKey]
    public int NotificationId { get; set; }

    public string OrderJson { get; set; } = "";

    public string SettingsJson { get; set; } = "";

    public string PrintersJson { get; set; } = "[]";

    public string SentPrintersJson { get; set; } = "[]";
}
