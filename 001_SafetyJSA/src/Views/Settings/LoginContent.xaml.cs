/*
 * Login settings view that gets shared variables from the Splat locator and narrows the
 * online/offline button to 150 for Spanish on non-tablet devices.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Splat;

namespace SafetyJSA.Views.Settings;

public partial class LoginContent : ContentView
{
    readonly IVariables _Variables;

	public LoginContent()
	{
        _Variables = Locator.Current.GetService<IVariables>();
        InitializeComponent();

        // Must follow InitializeComponent, because that call is what assigns OnlineOfflineBtn from
        // the XAML.
        SetElementSize();
	}

    void SetElementSize()
    {
        if (_Variables.IsSpanish())
        {
            if (!_Variables.IsTablet())
            {
                OnlineOfflineBtn.WidthRequest = 150;
            }
        }
    }
}
