/*
 * Widens the add-control button to 120 on non-tablet devices in Spanish, reading language and
 * device type from IVariables resolved through Splat.
 */
using SafetyJSA.Helpers;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels.Tasks;

namespace SafetyJSA.Views;

public partial class AddEditControlsPage : ContentPage
{
    private readonly IVariables _Variables;
    public AddEditControlsPage()
    {
        _Variables = Splat.Locator.Current.GetService<IVariables>();
        InitializeComponent();
        // Must follow InitializeComponent, which creates BtnControlAdd.
        SetElementSize();
    }
    private void SetElementSize()
    {
        if (_Variables.IsSpanish() && !_Variables.IsTablet())
        {
            BtnControlAdd.WidthRequest = 120;
        }
    }
}
