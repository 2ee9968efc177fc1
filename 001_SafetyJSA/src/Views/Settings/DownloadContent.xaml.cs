/*
 * Widens the three offline-data buttons when the app runs in Spanish, choosing a tablet or phone
 * width, once the view's XAML has loaded.
 */
using SafetyJSA.ViewModels;
using Splat;

namespace SafetyJSA.Views.Settings;

public partial class DownloadContent : ContentView
{
    IVariables _Variables;
    public DownloadContent()
    {
        _Variables = Splat.Locator.Current.GetService<IVariables>();

        this.InitializeComponent();
        // Must run after InitializeComponent, which creates the named buttons it resizes.
        SetElementSize();
    }

    private void SetElementSize()
    {
        // Other languages keep the widths set in XAML.
        if (_Variables.IsSpanish())
        {
            if (_Variables.IsTablet())
            {
                BtnDownloadOfflineDatabases.WidthRequest = 530;
                BtnJSAsOffline.WidthRequest = 530;
                BtnDeleteAllOfflineJSAs.WidthRequest = 530;
            }
            else
            {
                BtnDownloadOfflineDatabases.WidthRequest = 320;
                BtnJSAsOffline.WidthRequest = 320;
                BtnDeleteAllOfflineJSAs.WidthRequest = 320;
            }
        }
    }

}
