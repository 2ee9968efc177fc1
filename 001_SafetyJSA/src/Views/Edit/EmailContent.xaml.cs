using SafetyJSA.Helpers;
using Splat;

namespace SafetyJSA.Views.Edit
{
    public partial class EmailContent : ContentView
    {
        private readonly IVariables _Variables;

        public EmailContent()
		{
            // SetElementSize calls methods on this resolved service, so it must be assigned before
            // that call runs.
            _Variables = Locator.Current.GetService<IVariables>();
            InitializeComponent();
            // Runs after InitializeComponent because the two buttons it resizes only exist once
            // the XAML has been loaded.
            SetElementSize();
        }

        #region Set Element Size based on Device Types
        /// <summary>
        ///  // here we are setting width and height of buttons for Spanish based on devices types,
        /// </summary>
        private void SetElementSize()
        {
            // Only the Spanish layout changes sizes; any other language keeps the sizes set in the
            // XAML.
            if (_Variables.IsSpanish())
            {
                string sDevice = DeviceInfo.Platform.ToString();

                if (_Variables.IsTablet())
                {
                    BtnPreviewJSADocument.WidthRequest = 550;
                    BtnEmailJSADocument.WidthRequest = 550;
                }
                else
                {
                    BtnPreviewJSADocument.WidthRequest = 320;
                    BtnEmailJSADocument.WidthRequest = 320;

                    // The platform name is lowercased before comparing, so "Android" in any casing
                    // matches.
                    if (!string.IsNullOrEmpty(sDevice) && sDevice.ToLower() == "android")
                    {
                        if (!_Variables.IsTablet())
                        {
                            // On Android phones only the email button gets a taller height, while
                            // the preview button keeps its XAML height.
                            BtnEmailJSADocument.HeightRequest = 60;
                        }
                    }
                }
            }
        }
        #endregion

    }
}
