/*
 * Checks whether the signed-in account is still valid for this device and renews OAuth tokens. A
 * login check asks the server to confirm the device UUID. A token check first posts a
 * refresh-token grant to the login host, stores the returned access and refresh tokens in the
 * shared variables, then runs the same UUID check. Failures end as false, and the user is shown an
 * alert explaining why.
 */
using Newtonsoft.Json;
using Quararel.Maui.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SafetyJSA.Services
{
    public class IdentityService : IIdentityService
    {
        #region Variables

        private readonly IVariables _Variables;
        private readonly IRestService _RestService;

        private readonly IDialogService _DialogService;

        #endregion

        #region Constructors

        /// <summary>
        /// Each dependency that is not supplied is resolved from the Splat locator.
        /// </summary>
        public IdentityService(IVariables variables = null, IRestService restService = null, IDialogService dialogService = null)
        {
            _Variables = variables ?? Splat.Locator.Current.GetService<IVariables>();
            _RestService = restService ?? Splat.Locator.Current.GetService<IRestService>();
            _DialogService = dialogService ?? Splat.Locator.Current.GetService<IDialogService>();
        }

        #endregion

        #region Functions

        public async Task<bool> VerifyLogin()
        {
            if (await VerifyUUID())
            {
                return true;
            }

            return false;
        }

        public async Task<bool> VerifyAccessToken()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters["grant_type"] = "refresh_token";
            parameters["client_id"] = "YOUR_CLIENT_ID";
            parameters["refresh_token"] = _Variables.RefreshToken;

            // A post that throws comes back as null rather than an exception.
            string serviceResult = await TryToVerifyOAuthTokenInTheService(parameters);

            // Returning here leaves the stored tokens unchanged.
            if (serviceResult == null)
            {
                return false;
            }

            Models.MicrosoftAuthResponse results = JsonConvert.DeserializeObject<Models.MicrosoftAuthResponse>(serviceResult);

            // Both tokens are overwritten before the UUID check, so they stay stored even when
            // that check fails.
            _Variables.AccessToken = results.AccessToken;
            _Variables.RefreshToken = results.RefreshToken;

            return await VerifyUUID();
        }

        private async Task<string> TryToVerifyOAuthTokenInTheService(Dictionary<string, string> parameters)
        {
            try
            {
                return await _RestService.PostWebServiceAsync($"{RestService.LoginHost}/common/oauth2/token", parameters);
            }
            catch
            {
                return null;
            }
        }

        private async Task<bool> VerifyUUID()
        {
            try
            {
                // A device that is offline, or a server that fails, throws here and gets the catch
                // block; only the server's answer gives the "another device" path.
                bool result = await TryToVerifyUUIDInTheService();

                if (!result)
                {
                    // The "another device" alert is only shown when Auth was 1. After that Auth is
                    // 0, so repeated checks do not show the alert again.
                    if (_Variables.Auth == 1)
                    {
                        await _DialogService.DisplayAlert("Alert", "Your account has been used on another device, please log back in to continue using this device.", "Ok");
                    }

                    _Variables.Auth = 0;
                    return false;
                }

                return true;
            }
            catch
            {
                // The offline alert returns false but leaves Auth as it was.
                await _DialogService.DisplayAlert("Alert", "Unable to verify your account. Please ensure your device is online.", "OK");
                return false;
            }
        }

        private async Task<bool> TryToVerifyUUIDInTheService()
        {
            return await _RestService.VerifyUUIDAsync();
        }

        #endregion
    }
}
