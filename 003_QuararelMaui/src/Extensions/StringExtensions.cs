/*
 * String helpers for removing markup, building acronyms from capital letters, and checking e-mail
 * format, plus a time-zone abbreviation built from those acronyms.
 */
using System.Text.RegularExpressions;

namespace Quararel.Maui.Extensions;

public static class StringExtensions
{
	public static string RemoveXmlElements(this string xmlString)
	{
		// The lazy pattern removes each tag separately, and entities are decoded afterwards, so
		// "<b>A &amp; B</b>" becomes "A & B".
		string removeHtml = Regex.Replace(xmlString, "<.*?>", String.Empty);

		string output = System.Web.HttpUtility.HtmlDecode(removeHtml);

		return output;
	}

	public static string CreateAcronym(this string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return string.Empty;
		}

		// The optional pattern also matches empty strings at non-capital positions, and joining
		// those adds nothing, so only ASCII capitals remain.
		var regex = new Regex("[A-Z]?");

		var caps = regex.Matches(name).Cast<Match>().Select(m => m.Value).ToArray();

		if (!caps.Any(x => !string.IsNullOrWhiteSpace(x)))
		{
			return string.Empty;
		}

		return string.Join("", caps);
	}

	public static bool IsEmailAddress(this string email)
	{
		if(string.IsNullOrWhiteSpace(email))
		{
			return false;
		}

		Regex regex = new Regex(@"^[a-zA-Z0-9._+?#|-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,4}$");

		return regex.IsMatch(email);
	}
}


public static class TimeZoneInfoExtensions
{
	public static string GetAbbreviation(this TimeZoneInfo timeZone, DateTime asOfDate)
	{
		// The daylight name is chosen when the date falls in daylight saving time, so "Central
		// European Summer Time" gives "CEST". A zone name with no capitals gives an empty string.
		bool isDst = timeZone.IsDaylightSavingTime(asOfDate);

		string name = timeZone.StandardName;

		if (isDst)
		{
			name = timeZone.DaylightName;
		}

		return name?.CreateAcronym();
	}
}
