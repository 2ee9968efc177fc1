/*
 * Code-behind for a XAML page whose markup is compiled at build time.
 */
using Microsoft.Maui.Controls.Xaml;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels.Chemical;
using Quararel.Maui.Helpers;


namespace SafetyJSA.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AddEditChemicalPage
{
    public AddEditChemicalPage()
    {
        // Builds the controls declared in the XAML; named elements stay null until this runs.
        InitializeComponent();
    }
}
