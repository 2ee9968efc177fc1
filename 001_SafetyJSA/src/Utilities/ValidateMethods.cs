using System.Text.RegularExpressions;

namespace SafetyJSA.Utilities
{
    public static class ValidateMethods
    {
        public static bool IsValidEmail(string email)
        {
            string strRegex = @"^[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}$";
            Regex re = new Regex(strRegex, RegexOptions.IgnoreCase);
            return re.IsMatch(email);
        }
    }
}
