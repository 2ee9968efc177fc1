using System.ComponentModel;
using System.Globalization;
using SafetyJSA.LocalizationResources;

namespace SafetyJSA.Helpers
{
    /// <summary>
    /// Serves AppResources strings by key in the chosen culture. SetCulture switches the culture
    /// for AppResources as well and tells every bound {helpers:Translate} text to read again.
    /// </summary>
    public class LocalizationResourceManager : INotifyPropertyChanged
    {
        public static LocalizationResourceManager Instance { get; } = new LocalizationResourceManager();

        private LocalizationResourceManager()
        {
        }

        public string this[string key] => AppResources.ResourceManager.GetString(key, AppResources.Culture);

        public void SetCulture(CultureInfo culture)
        {
            AppResources.Culture = culture;
            // An empty name refreshes every binding on this object, i.e. every key.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
