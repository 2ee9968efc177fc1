/*
 * Converts a Sections value to its underlying integer, or to that integer as a decimal string.
 */
namespace SafetyJSA.Models;

public static class EnumExtensions
{
    public static string GetIntString(this Sections section)
        => GetInt(section).ToString();

    public static int GetInt(this Sections section)
        => (int)section;
}
