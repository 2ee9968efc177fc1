/*
 * Provides a login-help page whose buttons either request credentials by email through a
 * web-service post, open the device mail composer addressed to support, or navigate back to login.
 * The `vari` field and the routing service are both resolved from the Splat locator when the page
 * is built. Button sizes are adjusted once after the XAML loads. For the credentials request, the
 * server's reply picks which alert the user sees.
 */
using System.Net.Mail;
using Newtonsoft.Json;
using SafetyJSA.Services;
using Splat;

namespace SafetyJSA.Views;

public partial class LoginAssistance : ContentPage
{
	private readonly IRoutingService _Routing;
	/// <summary>
	/// Resolved in a field initializer, so it is set before the constructor body runs and can be
	/// used by SetElementSize.
	/// </summary>
	private IVariables vari = Locator.Current.GetService<IVariables>();

	public LoginAssistance()
	{
		InitializeComponent();
		_Routing = Locator.Current.GetService<IRoutingService>();
		// Must come after InitializeComponent, because the buttons it resizes are created there.
		this.SetElementSize();
	}

    private async void OnDismissButtonClicked(object sender, EventArgs args)
	{
		await _Routing.NavigateTo("///login");
	}
    private async void EmailMyCredentialsCommand(object sender, EventArgs e)
    {
        // Empty or whitespace-only input stops here with an alert, and no request is sent.
        if(string.IsNullOrWhiteSpace(EmailEntry.Text))
        {
            await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification, LocalizationResources.AppResources.EmailRequiredMsg, LocalizationResources.AppResources.BtnOK);
        }else{
            RestService web = new RestService(null, null);
            Dictionary<string, string> pairs = new Dictionary<string, string>() {
                {"email", EmailEntry.Text}
            };
            // The entered text is posted untrimmed under the single key "email".
            string returnStr = await web.PostWebServiceAsync(RestService.LoginHelpUrl, pairs);
            // An empty or whitespace reply is treated as a server error and leaves the entry text
            // in place.
            if(String.IsNullOrWhiteSpace(returnStr)){
                await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification,
                    LocalizationResources.AppResources.EmailServerErrorMsg, LocalizationResources.AppResources.BtnOK);
                return;
            }
            // The server returns a JSON-encoded string, so it is decoded before comparing; a reply
            // that is not a JSON string, or is JSON null, is shown as the same server error.
            string value = null;
            try { value = JsonConvert.DeserializeObject<string>(returnStr); } catch (JsonException) { }
            if(value == null){
                await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification,
                    LocalizationResources.AppResources.EmailServerErrorMsg, LocalizationResources.AppResources.BtnOK);
                return;
            }
            // Every "/g" is removed before comparing, so "Success-Verification/g" becomes
            // "Success-Verification".
            value = value.Replace("/g", "");
            // The comparison is exact and case-sensitive.
            if(value  == "Success-Verification") {
                await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification, LocalizationResources.AppResources.EmailSuccessVerificationMsg, LocalizationResources.AppResources.BtnOK);
                EmailEntry.Text = "";
            }
            else if (value != "error")  {
                await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification, LocalizationResources.AppResources.EmailSentMsg, LocalizationResources.AppResources.BtnOK);
                EmailEntry.Text = "";
            } else {
                await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleNotification, LocalizationResources.AppResources.EmailNotFoundMsg, LocalizationResources.AppResources.BtnOK);
            }
        }
    }
    /// <summary>
    /// Opens the device mail app with a message addressed to support; when that fails, the user
    /// is told so.
    /// </summary>
    private async void EmailMyCredentialsCommandTwo(object sender, EventArgs e)
    {
        try
        {
            var message = new EmailMessage
            {
                Subject = "Forms App Login Assistance",
                Body = "",
                To = new List<string> { "support@helpdesk.example" },
            };
            await Email.ComposeAsync(message);
        }
        catch (FeatureNotSupportedException fbsEx)
        {
            // Email is not supported on this device
            await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleError, LocalizationResources.AppResources.ErrorOccurredMsg, LocalizationResources.AppResources.BtnOK);
        }
        catch (Exception ex)
        {
            // Any other failure shows the same alert as an unsupported device.
            await Application.Current.MainPage.DisplayAlert(LocalizationResources.AppResources.TitleError, LocalizationResources.AppResources.ErrorOccurredMsg, LocalizationResources.AppResources.BtnOK);
        }
    }
    private void SetElementSize()
    {
        // Sizes change only for Spanish; otherwise the XAML sizes stand.
        if (vari.IsSpanish())
        {
            String platform = DeviceInfo.Platform.ToString();
            if (vari.IsTablet()) {
                this.BtnEmailMyCredentials.WidthRequest = 550;
                this.BtnEmailSupport.WidthRequest = 550;
            } else {
                this.BtnEmailMyCredentials.WidthRequest = 320;
                this.BtnEmailSupport.WidthRequest = 320;
                // The platform name is lowercased before comparing, so the extra height applies to
                // Android phones however the name is cased.
                if (!String.IsNullOrEmpty(platform)
                && platform.ToLower() == "android"
                && !vari.IsTablet())
                {
                    this.BtnEmailMyCredentials.HeightRequest = 60;
                }
            }
        }
    }
}
