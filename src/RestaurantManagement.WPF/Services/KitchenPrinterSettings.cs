/*
 * Converts between a settings record's pipe-separated kitchen printer list and a clean list of
 * names capped at five. It also keeps the single KitchenPrinterName field in step with the first
 * name in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public static class KitchenPrinterSettings
{
    public const int MaximumPrinters = 5;

    public static IReadOnlyList<string> GetPrinterNames(SettingModel settings)
    {
        // For example, "A|a| B |" becomes ["A","B"], because a case-insensitive duplicate keeps
        // its first spelling.
        var names = (settings.KitchenPrinterNames ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumPrinters)
            .ToList();

        // Falls back to the single name only when the list yields nothing.
        if (names.Count == 0 && !string.IsNullOrWhiteSpace(settings.KitchenPrinterName))
            names.Add(settings.KitchenPrinterName.Trim());

        return names;
    }

    public static void SetPrinterNames(SettingModel settings, IEnumerable<string> printerNames)
    {
        var names = printerNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumPrinters)
            .ToList();

        // An empty input stores "" and a null single name, so a later read returns an empty list.
        settings.KitchenPrinterNames = string.Join('|', names);
        settings.KitchenPrinterName = names.FirstOrDefault();
    }
}
