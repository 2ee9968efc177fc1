/*
 * Backs a MAUI content page whose XAML markup is compiled at build time.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationPage : ContentPage
    {
        public RegistrationPage()
        {
            // Builds the controls declared in the paired XAML; without this call the page shows
            // nothing.
            InitializeComponent();
        }
    }
}
