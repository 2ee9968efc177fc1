/*
 * Calls each value converter directly with the invariant culture and checks its outputs, including
 * the null or exception it gives for input it does not accept.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Converters;
using Quararel.Maui.Models;

namespace SafetyJSA.Tests.Library;

public class ConverterTests
{
	static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

	[Fact]
	public void InverseBool_inverts_both_ways()
	{
		Assert.Equal(false, new InverseBoolConverter().Convert(true, typeof(bool), null, Culture));
		Assert.Equal(false, new InverseBoolConverter().ConvertBack(true, typeof(bool), null, Culture));
	}

	[Fact]
	public void NonEmptyString_is_visible_only_for_text()
	{
		var conv = new NonEmptyStringToVisibilityConverter();
		// A single space counts as empty, and both null and a non-string number also give false.
		Assert.Equal(new object[] { true, false, false, false }, new object[] { "a", " ", null, 5 }.Select(v => conv.Convert(v, typeof(bool), null, Culture)));
	}

	[Fact]
	public void EqualToParameter_checks_the_matching_option_and_hands_it_back()
	{
		var conv = new EqualToParameterConverter();
		// The converter is true only when the value equals the parameter; converting back yields
		// the parameter when true and null when false.
		Assert.Equal(true, conv.Convert("PDF", typeof(bool), "PDF", Culture));
		Assert.Equal(false, conv.Convert("Word", typeof(bool), "PDF", Culture));
		Assert.Equal("PDF", conv.ConvertBack(true, typeof(string), "PDF", Culture));
		Assert.Null(conv.ConvertBack(false, typeof(string), "PDF", Culture));
	}

	[Fact]
	public void HexStringToColor_converts_both_ways()
	{
		var conv = new HexStringToColorConverter();
		var color = (Color)conv.Convert("#0A9C4A", typeof(Color), null, Culture);
		Assert.Equal(Color.FromRgb(0x0A, 0x9C, 0x4A), color);
		Assert.Equal("#0A9C4A", conv.ConvertBack(color, typeof(string), null, Culture));
		// A non-string input yields null rather than an exception.
		Assert.Null(conv.Convert(42, typeof(Color), null, Culture));
	}

	[Fact]
	public void ImageResourceString_gives_an_embedded_resource_source_for_a_name_only()
	{
		var conv = new ImageResourceStringConverter();
		Assert.IsType<StreamImageSource>(conv.Convert("Quararel.Maui.Images.logo.png", typeof(ImageSource), null, Culture));
		// A whitespace-only name gives null, while a resource name gives a stream-backed image
		// source.
		Assert.Null(conv.Convert(" ", typeof(ImageSource), null, Culture));
	}

	[Fact]
	public void ItemCountTypeConverter_reads_auto_or_an_integer()
	{
		var conv = new ItemCountTypeConverter();
		// Parsing trims the text and ignores case for AUTO, which returns the shared Auto
		// instance; it also parses trimmed integers, returns null for null and throws
		// FormatException for other text.
		Assert.Same(ItemCount.Auto, conv.ConvertFromInvariantString(" AUTO "));
		Assert.Equal(3, ((ItemCount)conv.ConvertFromInvariantString(" 3 ")).Count);
		Assert.Null(conv.ConvertFromInvariantString(null));
		Assert.Throws<FormatException>(() => conv.ConvertFromInvariantString("three"));
	}
}
