using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using SafetyJSA.Models;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Picks an icon file name for a JSAUser so each signer's status is visible; the returned
    /// string is used as an image source.
    /// </summary>
    public class UserToSignatureIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-JSAUser value, including null, yields null, so no icon is shown.
            if (value is not JSAUser user) return null;

            // If no signature file is set → show red icon
            if (string.IsNullOrWhiteSpace(user.SignatureFile))
                return "redsignature.png";

            // If a signature file is set → normal signature icon
            return "signature.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null; // not needed for one-way binding
        }
    }
}
