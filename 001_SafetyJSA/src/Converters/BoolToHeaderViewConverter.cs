using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Picks the title view for a page from its IsOnline flag: OnlineView when true, OfflineView
    /// otherwise (null included).
    /// </summary>
    public class BoolToHeaderViewConverter : IValueConverter
    {
        public View OnlineView { get; set; }

        public View OfflineView { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? OnlineView : OfflineView;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null; // not needed for one-way binding
        }
    }
}
