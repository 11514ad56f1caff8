using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using TesQ.Core.Data;

namespace TesQ.UI.Infrastructure;

/// <summary>
/// An image attachment's relative path to a thumbnail. Loaded whole, so the file is not held open
/// and can still be moved or deleted.
/// </summary>
public class AttachmentImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string relative || relative.Length == 0) return null;
        var path = AppDbContext.ResolveAttachmentPath(relative);
        if (!System.IO.File.Exists(path)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelHeight = 140;
        image.UriSource = new Uri(path);
        image.EndInit();
        return image;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
