/*
 * Loads the XAML-defined view, then widens BtnSyncJSACloud to 320 only when IVariables reports
 * IsSpanish and not IsTablet; otherwise the XAML width stays.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Splat;

namespace SafetyJSA.Views.Settings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SyncContent : ContentView
{
    private readonly IVariables _Variables;

    public SyncContent()
    {
        _Variables = Locator.Current.GetService<IVariables>();

        InitializeComponent();

        // Must follow InitializeComponent, which creates BtnSyncJSACloud.
        SetElementSize();
    }

    private void SetElementSize()
    {
        if (_Variables.IsSpanish() && !_Variables.IsTablet())
        {
            BtnSyncJSACloud.WidthRequest = 320;
        }
    }
}
