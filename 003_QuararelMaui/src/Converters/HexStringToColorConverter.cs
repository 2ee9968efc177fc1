/*
 * Converts between hex colour strings and Color in both directions. A non-string value, or a value
 * that is not a Color, gives null.
 */
using System.Globalization;

namespace Quararel.Maui.Converters;

public class HexStringToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var hexColor = value as string;

		return hexColor == null ? null : Color.FromArgb(hexColor);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = value as Color;

		return color == null ? null : color.ToHex();
	}
}
