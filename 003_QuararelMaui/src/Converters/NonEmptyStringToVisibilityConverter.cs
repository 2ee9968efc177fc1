/*
 * Gives true only for a string that has at least one non-whitespace character. Null, non-string
 * values, and empty or whitespace strings all give false.
 */
using System.Globalization;

namespace Quararel.Maui.Converters;

public class NonEmptyStringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string stringValue = value as string;

        if (stringValue == null)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(stringValue);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Converting back always yields an empty string, whatever the bool is.
        return string.Empty;
    }
}
