/*
 * Code-behind for a MAUI page whose XAML layout is compiled at build time.
 */
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class EditSingleSignaturePage : ContentPage
{
    public EditSingleSignaturePage()
    {
        InitializeComponent();
    }
}
