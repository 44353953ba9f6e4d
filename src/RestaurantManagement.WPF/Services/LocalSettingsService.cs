/*
 * Loads and saves application settings as JSON next to the executable. It also keeps the last used
 * shop ID in a preferences file under local application data, and works out the API base URL.
 * GetApiBaseUrl prefers an environment variable, which must be a valid http or https URL.
 * Otherwise it normalizes the saved ConnectionString and falls back to the default constant. Reads
 * swallow their errors and return defaults, the settings save lets exceptions through, and the
 * shop-ID save ignores write failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using RestaurantManagement.Shared.Models;

namespace RestaurantManagement.WPF.Services;

public class LocalSettingsService
{
    private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
    private static readonly string LoginPreferencesFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObdeZo", "RestaurantManagement", "login-preferences.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public const string DefaultApiBaseUrl = "https://restaurant-api.obdezo.example";

    public SettingModel LoadSettings()
    {
        try
        {
            // A missing file, unreadable JSON, or a JSON null all give a fresh SettingModel with
            // default values.
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                return JsonSerializer.Deserialize<SettingModel>(json, JsonOptions) ?? new SettingModel();
            }
        }
        catch 
        {
            // Return default if error
        }
        return new SettingModel();
    }

    public void SaveSettings(SettingModel settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // Overwrites the whole file; unlike loading, write errors reach the caller.
        File.WriteAllText(SettingsFile, json);
    }

    public string GetApiBaseUrl()
    {
        var overrideUrl = Environment.GetEnvironmentVariable("IXVADOR_API_BASE_URL");
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            // A bad override throws instead of falling back, unlike a bad saved value, which
            // quietly becomes the default URL.
            if (!TryNormalizeApiBaseUrl(overrideUrl, out var normalized))
                throw new InvalidOperationException("IXVADOR_API_BASE_URL is invalid. Correct the local server launcher configuration.");
            return normalized;
        }

        // The settings' ConnectionString holds the API address here.
        return NormalizeApiBaseUrl(LoadSettings().ConnectionString);
    }

    private static bool CanConnectToLoopback(Uri uri)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var port = uri.IsDefaultPort ? (uri.Scheme == Uri.UriSchemeHttps ? 443 : 80) : uri.Port;
            return client.ConnectAsync(uri.Host, port).Wait(TimeSpan.FromMilliseconds(350)) && client.Connected;
        }
        catch { return false; }
    }

    public string GetLastShopId()
    {
        try
        {
            if (!File.Exists(LoginPreferencesFile)) return string.Empty;
            var preferences = JsonSerializer.Deserialize<LoginPreferences>(File.ReadAllText(LoginPreferencesFile), JsonOptions);
            // Any read or parse failure, or an absent value, gives an empty string.
            return preferences?.LastShopId?.Trim() ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    public void SaveLastShopId(string shopId)
    {
        // The login ID is tenant-scoped but never stores a password, PIN or access token.
        var value = shopId.Trim();
        // The value is trimmed first, then must be 1 to 50 letters, digits or underscores: "
        // shop_1 " is saved as "shop_1", while "shop-1" is silently ignored.
        if (value.Length is < 1 or > 50 || value.Any(character => !char.IsLetterOrDigit(character) && character != '_')) return;
        try
        {
            var directory = Path.GetDirectoryName(LoginPreferencesFile);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var json = JsonSerializer.Serialize(new LoginPreferences { LastShopId = value }, JsonOptions);
            File.WriteAllText(LoginPreferencesFile, json);
        }
        catch { /* Login is preference-free: write failure must not block POS use. */ }
    }

    public static string NormalizeApiBaseUrl(string? value)
    {
        return TryNormalizeApiBaseUrl(value, out var normalized) ? normalized : DefaultApiBaseUrl;
    }

    public static bool TryNormalizeApiBaseUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        normalized = uri.ToString().TrimEnd('/');
        return true;
    }

    private sealed class LoginPreferences
    {
        public string LastShopId { get; set; } = string.Empty;
    }
}
