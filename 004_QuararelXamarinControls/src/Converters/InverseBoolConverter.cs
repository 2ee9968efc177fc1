/*
 * Turns a bool into its opposite in both directions, so one flag can drive an opposite property
 * through a binding.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Quararel.Xamarin.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// The unboxing cast throws on null or a non-bool value.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
