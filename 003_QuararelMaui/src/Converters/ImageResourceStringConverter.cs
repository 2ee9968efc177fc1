/*
 * Turns a resource name string into an ImageSource loaded from an embedded resource. A null, empty
 * or whitespace name gives null, and converting back is not supported.
 */
using System.Globalization;

namespace Quararel.Maui.Converters;

public class ImageResourceStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string imageResourceName = value as string;

		return string.IsNullOrWhiteSpace(imageResourceName) ? null : ImageSource.FromResource(imageResourceName);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
