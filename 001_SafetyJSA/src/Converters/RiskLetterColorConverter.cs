using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Colours a risk letter (L, M or H, as in Constants); any other letter gets no colour.
    /// </summary>
    public class RiskLetterColorConverter : IValueConverter
    {
        public Color LowColor { get; set; }

        public Color MediumColor { get; set; }

        public Color HighColor { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value as string)
            {
                case Constants.RiskLetterLow:
                    return LowColor;
                case Constants.RiskLetterMedium:
                    return MediumColor;
                case Constants.RiskLetterHigh:
                    return HighColor;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null; // not needed for one-way binding
        }
    }
}
