using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;
using Quararel.Maui.Models;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Converts a hazard's int risk level to the RiskItems entry whose Value is that number, and a
    /// chosen entry back to its number.
    /// </summary>
    public class RiskToDDLConverter : IValueConverter
    {
        public IEnumerable<DropDownListItem> RiskItems { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A level with no entry, such as the unset 0, selects nothing.
            return RiskItems?.FirstOrDefault(x => x.Value == value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Clearing the selection leaves the stored level as it was.
            if (value is DropDownListItem item && int.TryParse(item.Value, out int riskLevel))
            {
                return riskLevel;
            }

            return Binding.DoNothing;
        }
    }
}
