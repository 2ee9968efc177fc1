/*
 * Resolves IVariables through Splat's locator, loads the XAML layout, then sets the add button
 * width to 120 only for Spanish on non-tablet devices.
 */
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Tasks;
using Splat;

namespace SafetyJSA.Views;

public partial class AddEditHazardsPage : ContentPage
{
    private readonly IVariables _Variables;
    public AddEditHazardsPage()
    {
        _Variables = Locator.Current.GetService<IVariables>();

        InitializeComponent();
        // Must follow InitializeComponent, which creates the named BtnHazardAdd element this call
        // resizes.
        SetElementSize();
    }

    private void SetElementSize()
    {
        if (_Variables.IsSpanish() && !_Variables.IsTablet())
        {
            BtnHazardAdd.WidthRequest = 120;
        }
    }
}
