/*
 * Unit tests for string extension helpers: unwrapping an ASMX XML reply into decoded JSON,
 * validating email addresses, and turning a time zone's display names into abbreviations.
 */
using Quararel.Maui.Extensions;

namespace SafetyJSA.Tests.Library;

public class StringExtensionsTests
{
	[Fact]
	public void RemoveXmlElements_strips_the_asmx_envelope_and_decodes_the_json()
	{
		var reply = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">[{&quot;Name&quot;:&quot;Ladder &amp; scaffold&quot;}]</string>";
		// The expected text keeps the "\r\n" that sat between the XML declaration and the string
		// element, and turns &quot; and &amp; back into quotes and an ampersand, so only the tags
		// themselves are removed.
		Assert.Equal("\r\n[{\"Name\":\"Ladder & scaffold\"}]", reply.RemoveXmlElements());
	}

	/// <summary>
	/// The cases cover a plus-tagged address that passes, a domain without a dot that fails, and
	/// empty input, which returns false.
	/// </summary>
	[Theory]
	[InlineData("jane.doe+jsa@example.com", true)]
	[InlineData("jane.doe@example", false)]
	[InlineData("", false)]
	public void IsEmailAddress_accepts_only_a_plain_address(string email, bool valid) => Assert.Equal(valid, email.IsEmailAddress());

	[Fact]
	public void Time_zone_abbreviation_follows_daylight_saving()
	{
		// The rule moves clocks forward one hour at 02:00 on 1 March and back at 02:00 on 1
		// November, so 15 January is standard time and 15 July is daylight time.
		var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
			TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 1),
			TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1));
		var zone = TimeZoneInfo.CreateCustomTimeZone("Test", TimeSpan.FromHours(-5), "Eastern", "Eastern Standard Time", "Eastern Daylight Time", new[] { rule });

		// "EST" and "EDT" are the capitals of the standard and daylight display names. The final
		// assert shows the acronym helper returns empty text when the input has no capitals.
		Assert.Equal("EST", zone.GetAbbreviation(new DateTime(2026, 1, 15)));
		Assert.Equal("EDT", zone.GetAbbreviation(new DateTime(2026, 7, 15)));
		Assert.Equal("", "no capitals".CreateAcronym());
	}
}
