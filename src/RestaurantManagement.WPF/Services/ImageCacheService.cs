using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace RestaurantManagement.WPF.Services;

/// <summary>
/// Owns a temporary file only when temporary is true, so disposing never deletes the user's
/// original picture.
/// </summary>
internal sealed class PreparedImageFile : IDisposable
{
    private readonly bool _temporary;

    public PreparedImageFile(string path, bool temporary)
    {
        Path = path;
        _temporary = temporary;
    }

    public string Path { get; }

    public void Dispose()
    {
        if (_temporary && File.Exists(Path)) File.Delete(Path);
    }
}

internal static class ImageUploadOptimizer
{
    private const int MaximumEdge = 1600;
    /// <summary>
    /// Files up to this size whose longest edge is within MaximumEdge are uploaded unchanged.
    /// </summary>
    private const long KeepOriginalBelow = 256_000;

    public static PreparedImageFile Prepare(string sourcePath)
    {
        using var original = File.OpenRead(sourcePath);
        // DelayCreation reads only the header, which is enough for the pixel size and codec
        // without decoding the whole image.
        var decoder = BitmapDecoder.Create(original, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var frame = decoder.Frames[0];
        var largestEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);

        if (original.Length <= KeepOriginalBelow && largestEdge <= MaximumEdge)
            return new PreparedImageFile(sourcePath, false);

        // A second stream is opened because the first has already been read by the header decoder.
        using var input = File.OpenRead(sourcePath);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be closed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = input;

        // Downscale once while decoding to avoid retaining or re-encoding
        // unnecessarily huge photos.
        if (frame.PixelWidth >= frame.PixelHeight)
            image.DecodePixelWidth = Math.Min(frame.PixelWidth, MaximumEdge);
        else
            image.DecodePixelHeight = Math.Min(frame.PixelHeight, MaximumEdge);

        image.EndInit();
        // Frozen so the bitmap can be handed to the encoder and used across threads.
        image.Freeze();

        // PNG sources stay PNG to keep alpha; everything else becomes JPEG at quality 82.
        var isPng = decoder.CodecInfo?.MimeTypes?.Contains("image/png", StringComparison.OrdinalIgnoreCase) == true;
        BitmapEncoder encoder = isPng
            ? new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(image));

        var target = Path.Combine(System.IO.Path.GetTempPath(), $"versa-upload-{Guid.NewGuid():N}.{(isPng ? "png" : "jpg")}");
        try
        {
            using (var output = File.Create(target))
            {
                encoder.Save(output);
            }

            // If re-encoding did not shrink an already small enough image, the original is sent
            // instead, so the result is never larger without also being smaller in pixels.
            if (new FileInfo(target).Length >= original.Length && largestEdge <= MaximumEdge)
            {
                File.Delete(target);
                return new PreparedImageFile(sourcePath, false);
            }

            return new PreparedImageFile(target, true);
        }
        catch
        {
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }
}

public class ImageCacheService
{
    // Cache directory is stored in the application's base directory
    private static readonly string CacheFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "images");
    
    // In-memory mapping between remote URLs and local cache paths
    // ConcurrentDictionary ensures thread safety
    private static readonly HttpClient _httpClient = new HttpClient();
    private static readonly ConcurrentDictionary<string, string> _urlToLocalPathMap = new ConcurrentDictionary<string, string>();

    static ImageCacheService()
    {
        if (!Directory.Exists(CacheFolder))
        {
            Directory.CreateDirectory(CacheFolder);
        }
    }

    /// <summary>
    /// Returns the local path of the image if it exists in the cache.
    /// If not, returns a resolved remote URL immediately so WPF can show the
    /// image while a background task stores reusable bytes in the offline cache.
    /// </summary>
    public string GetLocalPath(string remoteUrl)
    {
        if (string.IsNullOrEmpty(remoteUrl))
        {
            return string.Empty;
        }

        if (File.Exists(remoteUrl))
        {
            return remoteUrl;
        }

        var resolvedUrl = ResolveImageUrl(remoteUrl);
        if (resolvedUrl.Length == 0)
        {
            return string.Empty;
        }

        // Both the URL as given and its resolved form are keys, so a relative and an absolute
        // spelling of one image share a cache entry.
        if (_urlToLocalPathMap.TryGetValue(remoteUrl, out string? cachedPath))
        {
            return cachedPath;
        }

        if (_urlToLocalPathMap.TryGetValue(resolvedUrl, out cachedPath))
        {
            _urlToLocalPathMap.TryAdd(remoteUrl, cachedPath);
            return cachedPath;
        }

        var fileName = GetFileNameFromUrl(resolvedUrl);
        var localPath = Path.Combine(CacheFolder, fileName);

        if (File.Exists(localPath))
        {
            _urlToLocalPathMap.TryAdd(remoteUrl, localPath);
            _urlToLocalPathMap.TryAdd(resolvedUrl, localPath);
            return localPath;
        }

        // Only http and https sources are fetched; the download is not awaited, so the caller gets
        // the remote URL now and the cached file on a later call.
        if (resolvedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            _ = DownloadImageAsync(remoteUrl);
        }

        // When the file is not cached yet, the caller gets the remote URL, so WPF loads the image
        // from the network this time.
        return resolvedUrl;
    }

    /// <summary>
    /// Downloads an image from the server and saves it to the local disk cache
    /// </summary>
    public async Task<string?> DownloadImageAsync(string remoteUrl)
    {
        if (string.IsNullOrEmpty(remoteUrl))
        {
            return remoteUrl;
        }

        var resolvedUrl = ResolveImageUrl(remoteUrl);
        if (!resolvedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return remoteUrl;
        }

        var fileName = GetFileNameFromUrl(resolvedUrl);
        var cachedPath = Path.Combine(CacheFolder, fileName);

        if (File.Exists(cachedPath))
        {
            _urlToLocalPathMap.TryAdd(remoteUrl, cachedPath);
            _urlToLocalPathMap.TryAdd(resolvedUrl, cachedPath);
            return cachedPath;
        }

        try
        {
            // Any failure, such as being offline or a bad response, falls back to the resolved URL
            // so the image can still be shown remotely. The file is written beside its cache name
            // and moved in whole, so a cut-short write is never taken for a cached image.
            var data = await _httpClient.GetByteArrayAsync(resolvedUrl);
            await File.WriteAllBytesAsync(cachedPath + ".part", data);
            File.Move(cachedPath + ".part", cachedPath, true);
            _urlToLocalPathMap.TryAdd(remoteUrl, cachedPath);
            _urlToLocalPathMap.TryAdd(resolvedUrl, cachedPath);
            return cachedPath;
        }
        catch
        {
            return resolvedUrl;
        }
    }

    /// <summary>
    /// Immediately stores the image that was just uploaded so it shows
    /// without another download request. The remote URL remains the portable
    /// identifier because local paths differ on each machine.
    /// </summary>
    public async Task<string?> CacheLocalImageAsync(string imageUrl, string sourceFilePath)
    {
        if (string.IsNullOrWhiteSpace(imageUrl) || !File.Exists(sourceFilePath)) return null;

        var resolvedUrl = ResolveImageUrl(imageUrl);
        var fileName = GetFileNameFromUrl(resolvedUrl);
        var cachedPath = Path.Combine(CacheFolder, fileName);

        await using var source = File.OpenRead(sourceFilePath);
        await using var target = File.Create(cachedPath);
        await source.CopyToAsync(target);

        // AddOrUpdate, not TryAdd, so a re-upload to the same URL replaces any stale mapping.
        _urlToLocalPathMap.AddOrUpdate(imageUrl, cachedPath, (_, _) => cachedPath);
        _urlToLocalPathMap.AddOrUpdate(resolvedUrl, cachedPath, (_, _) => cachedPath);
        return cachedPath;
    }

    /// <summary>
    /// Batch download all images to ensure full offline capability
    /// </summary>
    public async Task SyncAllImagesAsync(IEnumerable<string> urls)
    {
        var tasks = urls.Distinct().Where(u => !string.IsNullOrEmpty(u)).Select(DownloadImageAsync);
        await Task.WhenAll(tasks);
    }

    private static string ResolveImageUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        // Absolute URLs and local paths pass through; only relative paths are joined to the API
        // base.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)) return absolute.ToString();

        // Imported menu items may store only the uploaded image's relative path,
        // so resolve it against the API's base address.
        var baseUrl = new LocalSettingsService().GetApiBaseUrl().TrimEnd('/') + "/";
        var baseUri = new Uri(baseUrl);
        // A half-typed address such as "https:" joins to no URI and resolves to nothing.
        return Uri.TryCreate(baseUri, url.TrimStart('/'), out var joined) ? joined.ToString() : string.Empty;
    }

    private string GetFileNameFromUrl(string url)
    {
        using (var md5 = MD5.Create())
        {
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(url));
            // The cache file name is the MD5 of the resolved URL plus its extension, so the same
            // URL always maps to the same file; URLs without an extension get ".png".
            var extension = Path.GetExtension(new Uri(url).AbsolutePath);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".png";
            }
            return BitConverter.ToString(hash).Replace("-", "").ToLower() + extension;
        }
    }
}
