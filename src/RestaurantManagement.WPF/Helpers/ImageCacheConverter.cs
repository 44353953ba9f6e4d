using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using RestaurantManagement.WPF.Services;

namespace RestaurantManagement.WPF.Helpers
{
    public class ImageCacheConverter : IValueConverter
    {
        /// <summary>
        /// A single cache service instance is shared by all bindings.
        /// </summary>
        private static readonly ImageCacheService _cacheService = new ImageCacheService();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string remoteUrl && !string.IsNullOrEmpty(remoteUrl))
            {
                string localPath = _cacheService.GetLocalPath(remoteUrl);
                // A positive integer parameter decodes the bitmap at that pixel width to save
                // memory; otherwise the local path string is returned for WPF to convert. An
                // address that resolves to nothing gives an empty path and so no picture.
                if (localPath.Length > 0 && int.TryParse(parameter as string, out int decodeWidth) && decodeWidth > 0)
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.DecodePixelWidth = decodeWidth;
                    // An Absolute Uri is required here, so GetLocalPath must return a full path or
                    // this constructor throws.
                    image.UriSource = new Uri(localPath, UriKind.Absolute);
                    image.EndInit();
                    return image;
                }
                return localPath;
            }
            // Null, empty or non-string values pass through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
