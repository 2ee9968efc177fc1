/*
 * A .NET MAUI page whose layout comes from XAML compiled at build time.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateNewPage : ContentPage
    {
        public CreateNewPage()
        {
            // Loads the XAML-defined layout before the page is used.
            InitializeComponent();
        }
    }
}
