/*
 * Code-behind for a MAUI page whose layout is compiled from XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
namespace SafetyJSA.Views;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AddEditPPEPage : ContentPage
{
    public AddEditPPEPage()
    {
        // Builds the XAML-defined content, which must exist before the page is used.
        InitializeComponent();
    }
}
