/*
 * Converts to true when the bound value equals the parameter. Converting back returns the
 * parameter for true and null for false.
 */
using System.Globalization;

namespace Quararel.Maui.Converters;

public class EqualToParameterConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		// A null value or a null parameter is never treated as equal.
		if (value == null || parameter == null)
		{
			return false;
		}

		return value.Equals(parameter);
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		if ((bool)value)
		{
			return parameter;
		}

		return null;
	}
}
