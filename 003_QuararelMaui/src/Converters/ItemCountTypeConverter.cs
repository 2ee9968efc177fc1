/*
 * Parses text into an ItemCount: "auto" in any case gives ItemCount.Auto, and an integer gives
 * that count.
 */
using Quararel.Maui.Models;
using System.ComponentModel;
using System.Globalization;

namespace Quararel.Maui.Converters;

[TypeConverter(typeof(ItemCount))]
public class ItemCountTypeConverter
{
	public object ConvertFromInvariantString(string value)
	{
		if (value == null)
		{
			return null;
		}

		// Surrounding spaces are trimmed first, so " Auto " matches.
		value = value.Trim();

		if (string.Compare(value, "auto", StringComparison.OrdinalIgnoreCase) == 0)
		{
			return ItemCount.Auto;
		}

		// NumberStyles.Number accepts thousands separators, so "1,000" gives 1000. Any other text
		// throws FormatException.
		if (int.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var itemCount))
		{
			return new ItemCount(itemCount);
		}

		throw new FormatException();
	}
}
