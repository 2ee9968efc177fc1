/*
 * Drives the sign-in settings page: it collects a username, password and, when the server asks, an
 * access code, sends them through the REST service, and turns the reply into alerts, shared
 * session state and the flags the page binds to. Most state lives in the shared Variables object:
 * the constructor and OnPageAppearing read it to decide which buttons show, while the sign-in,
 * logout and account deletion paths write it through LoadVariablesAfterSuccessfulLogin and Logout.
 * Password sign-in and the OAuth single sign-on path both end in ProcessUserAfterLogin, which maps
 * the returned UserId status strings to outcomes. The online/offline toggle and the photo crop
 * settings also write straight back to Variables.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Quararel.Maui.Logging;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.Input;
using Quararel.Maui.Services;
using Splat;

namespace SafetyJSA.ViewModels
{
	public class LoginViewModel : BaseViewModel
	{
		#region Fields
		/// <summary>
		/// Each service comes from the constructor argument or, when that argument is null, from
		/// the Splat service locator.
		/// </summary>
		private readonly IRestService _RestService;
		private readonly ISentryLogger _SentryLogger;
		private readonly IDialogService _DialogService;

		/// <summary>
		/// _ConcealImg is shown while the password is masked (IsPassword true) and _RevealImg while
		/// it is visible; RevealPassword keeps the image and the mask in step.
		/// </summary>
		private const string _ConcealImg = "conceal.png";
		private const string _RevealImg = "reveal.png";

		private string _Username;
		private string _Password;
		/// <summary>
		/// IsLoginShown and IsLogoutShown are always assigned together as opposites, so the page
		/// shows either the sign-in fields or the logout button.
		/// </summary>
		private bool _IsLoginShown;
		private string _AccessCode;
		/// <summary>
		/// Starts false and is set true only when the server reports an unknown device; from then
		/// on IsLoginFormValid also demands an AccessCode.
		/// </summary>
		private bool _IsAccessCodeShown;
		/// <summary>
		/// Mirrors Variables.OnlineStatus: true only for the exact string "online", anything else
		/// counts as offline.
		/// </summary>
		private bool _WorkOnline;
		private string _OnlineOfflineBackgroundColor;
		private string _OnlineOfflineTextColor;
		private string _OnlineOfflineText;
		private bool _AutoCropPhotos;
		private bool _EditDescriptionAfterAutoCrop;
		private bool _IsLogoutShown;
		private bool _IsDeleteShown;
		private string _LoggedInAsName;
		private bool _IsCreateAccountShown;
		private string _HeaderImg;
		private bool _IsTitle;
		private bool _IsPassword;
		private string _ShowHideImg;
		#endregion

		#region Properties
		public string Username
		{
			get => _Username;
			set => SetProperty(ref _Username, value);
		}

		public string Password
		{
			get => _Password;
			set => SetProperty(ref _Password, value);
		}

		public bool IsLoginShown
		{
			get => _IsLoginShown;
			set => SetProperty(ref _IsLoginShown, value);
		}

		public string AccessCode
		{
			get => _AccessCode;
			set => SetProperty(ref _AccessCode, value);
		}

		public bool IsAccessCodeShown
		{
			get => _IsAccessCodeShown;
			set => SetProperty(ref _IsAccessCodeShown, value);
		}

		public bool WorkOnline
		{
			get => _WorkOnline;
			set => SetProperty(ref _WorkOnline, value);
		}

		public string OnlineOfflineBackgroundColor
		{
			get => _OnlineOfflineBackgroundColor;
			set => SetProperty(ref _OnlineOfflineBackgroundColor, value);
		}

		public string OnlineOfflineTextColor
		{
			get => _OnlineOfflineTextColor;
			set => SetProperty(ref _OnlineOfflineTextColor, value);
		}

		public string OnlineOfflineText
		{
			get => _OnlineOfflineText;
			set => SetProperty(ref _OnlineOfflineText, value);
		}

		public bool AutoCropPhotos
		{
			get => _AutoCropPhotos;
			set => SetProperty(ref _AutoCropPhotos, value);
		}

		public bool EditDescriptionAfterAutoCrop
		{
			get => _EditDescriptionAfterAutoCrop;
			set => SetProperty(ref _EditDescriptionAfterAutoCrop, value);
		}

		public bool IsLogoutShown
		{
			get => _IsLogoutShown;
			set => SetProperty(ref _IsLogoutShown, value);
		}

		public bool IsDeleteShown
		{
			get => _IsDeleteShown;
			set => SetProperty(ref _IsDeleteShown, value);
		}

		public string LoggedInAsName
		{
			get => _LoggedInAsName;
			set => SetProperty(ref _LoggedInAsName, value);
		}

		public bool IsCreateAccountShown
		{
			get => _IsCreateAccountShown;
			set => SetProperty(ref _IsCreateAccountShown, value);
		}

		public string HeaderImage
		{
			get => _HeaderImg;
			set => SetProperty(ref _HeaderImg, value);
		}

		public bool IsTitle
		{
			get => _IsTitle;
			set => SetProperty(ref _IsTitle, value);
		}

		/// <summary>
		/// Read straight from Variables with no backing field, so no change is ever reported for
		/// it.
		/// </summary>
		public string AppVersion
		{
			get => Variables.AppVersion;
		}

		/// <summary>
		/// True means the password entry is masked; it starts true in the constructor and only
		/// RevealPassword flips it.
		/// </summary>
		public bool IsPassword
		{
			get => _IsPassword;
			set => SetProperty(ref _IsPassword, value);
		}

		public string ShowHideImg
		{
			get => _ShowHideImg;
			set => SetProperty(ref _ShowHideImg, value);
		}
		#endregion

		#region Commands
		public IAsyncRelayCommand LoginCommand { get; }

		public IAsyncRelayCommand LoginAssistanceCommand { get; }

		public IAsyncRelayCommand CreateAccountCommand { get; }

		public IAsyncRelayCommand SsoLoginCommand { get; }

		public IAsyncRelayCommand ResetPasswordCommand { get; }

		public IAsyncRelayCommand LogoutCommand { get; }

		public IAsyncRelayCommand OnlineOfflineCommand { get; }

		public IAsyncRelayCommand DeleteAccountCommand { get; }

		public IAsyncRelayCommand ShowHidePasswordCommand { get; }
		#endregion

		#region Constructors
		public LoginViewModel(
			IRoutingService routing,
			IVariables variables,
			IRestService restService,
			IDialogService dialogService,
			ISentryLogger sentryLogger) : base(routing, variables)
		{
			// This null fallback is how the parameterless constructor obtains its three services.
			_RestService = restService ?? Locator.Current.GetService<IRestService>();
			_DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
			_SentryLogger = sentryLogger ?? Locator.Current.GetService<ISentryLogger>();

			LoginCommand = new AsyncRelayCommand(Login);
			LoginAssistanceCommand = new AsyncRelayCommand(LoginAssistance);
			CreateAccountCommand = new AsyncRelayCommand(CreateAccount);
			SsoLoginCommand = new AsyncRelayCommand(SsoLogin);
			ResetPasswordCommand = new AsyncRelayCommand(ResetPassword);
			// Logout and account deletion are disabled entirely when Variables.IsValvoToEHS is
			// set.
			LogoutCommand = new AsyncRelayCommand(Logout, () => !Variables.IsValvoToEHS);
			OnlineOfflineCommand = new AsyncRelayCommand(OnlineOffline);
			// Account deletion runs through TryDeleteAccountOnRestService, which asks for
			// confirmation before calling the service.
			DeleteAccountCommand = new AsyncRelayCommand(TryDeleteAccountOnRestService, () => !Variables.IsValvoToEHS);
			ShowHidePasswordCommand = new AsyncRelayCommand(RevealPassword);

			// Seeds the bound properties from Variables, so the page reflects whatever session
			// existed when the view model was built.
			LoggedInAsName = Variables.UsersFullName;
			// Auth of zero means no session. Example: Auth 5 with SelectedApp 2 gives logout
			// shown, login hidden, and both delete and create account hidden, since SelectedApp 2
			// hides those two regardless of Auth.
			IsLoginShown = Variables.Auth == 0;
			IsLogoutShown = Variables.Auth != 0;
			IsDeleteShown = (Variables.Auth != 0) && (Variables.SelectedApp != 2);
			IsCreateAccountShown = Variables.SelectedApp != 2;
			WorkOnline = Variables.OnlineStatus == "online";
			// The green and black colour pairs here are repeated in OnlineOffline, so both places
			// must change together to keep the button consistent.
			if (WorkOnline)
			{
				OnlineOfflineBackgroundColor = "#0A9C4A";
				OnlineOfflineTextColor = "#fff";
				OnlineOfflineText = SafetyJSA.LocalizationResources.AppResources.BtnOnline;
			}
			else
			{
				OnlineOfflineBackgroundColor = "#000";
				OnlineOfflineTextColor = "#fff";
				OnlineOfflineText = SafetyJSA.LocalizationResources.AppResources.BtnOffline;
			}
			AutoCropPhotos = Variables.AutoCropPhotos;
			EditDescriptionAfterAutoCrop = Variables.EditDescriptionAfterAutoCrop;
			ShowHideImg = _ConcealImg;
			IsPassword = true;

		}

		/// <summary>
		/// Passes null for every dependency, so the services resolved in this class all come from
		/// the locator.
		/// </summary>
		public LoginViewModel() : this(null, null, null, null, null) { }
		#endregion

		#region Lifecycle Methods
		protected override async Task OnPageAppearing()
		{
			// A session can be cleared elsewhere while this page is hidden (a logout, or the start-up
			// device check setting Auth to 0). Auth of zero means no session, as in the constructor.
			if (Variables.Auth == 0)
			{
				// user logged off
				SetVariablesAfterLogout();

				LoggedInAsName = string.Empty;
				IsLogoutShown = false;
				IsDeleteShown = false;
				IsLoginShown = true;
			}

			// SelectedApp 1 hides the title and leaves HeaderImage untouched; any other app shows
			// the title with the logo, switching to the red variant when IsOnline is false.
			if (IsOnline)
			{
				if (Variables.SelectedApp == 1)
				{
					IsTitle = false;
				}
				else
				{
					HeaderImage = "safety_reports_logo.png";
					IsTitle = true;
				}
			}
			else
			{
				if (Variables.SelectedApp == 1)
				{
					IsTitle = false;
				}
				else
				{
					HeaderImage = "safety_reports_logo_red.png";
					IsTitle = true;
				}
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Going offline needs a Yes answer, going online does not. The lines after the branch run
		/// even when the user cancels, so the status is rewritten and the data provider set up
		/// again with an unchanged value.
		/// </summary>
		private async Task OnlineOffline()
		{
			if (WorkOnline)
			{
				bool answer = await _DialogService.DisplayYesNoAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleGoOffline,
					SafetyJSA.LocalizationResources.AppResources.GoOfflineMsg,
					SafetyJSA.LocalizationResources.AppResources.BtnGoOffline,
					SafetyJSA.LocalizationResources.AppResources.BtnCancel);

				if (answer == true)
				{
					WorkOnline = false;
					OnlineOfflineBackgroundColor = "#000";
					OnlineOfflineTextColor = "#fff";
					OnlineOfflineText = SafetyJSA.LocalizationResources.AppResources.BtnOffline;
				}
			}
			else
			{
				WorkOnline = true;
				OnlineOfflineBackgroundColor = "#0A9C4A";
				OnlineOfflineTextColor = "#fff";
				OnlineOfflineText = SafetyJSA.LocalizationResources.AppResources.BtnOnline;
			}

			// Stored as the same "online"/"offline" strings the constructor compares against,
			// before App.SetupDataProvider runs for the new status.
			Variables.OnlineStatus = WorkOnline ? "online" : "offline";
			App.SetupDataProvider();
		}

		/// <summary>
		/// Does nothing, replacing whatever the base class would do on a back press from this page.
		/// </summary>
		protected override Task OnBackButton(object source)
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// The base notification runs first; then changes to the two crop settings are copied into
		/// Variables, so they persist without a separate save step.
		/// </summary>
		protected override async void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == nameof(AutoCropPhotos))
			{
				Variables.AutoCropPhotos = AutoCropPhotos;
			}

			if (propertyName == nameof(EditDescriptionAfterAutoCrop))
			{
				Variables.EditDescriptionAfterAutoCrop = EditDescriptionAfterAutoCrop;
			}
		}

		/// <summary>
		/// Validation runs first; an exception from UserLogin shows the generic error, while any
		/// returned user, even null, goes on to the status handling.
		/// </summary>
		private async Task Login()
		{
			if (!await IsLoginFormValid())
			{
				return;
			}

			// A request that cannot be sent (no connection) is shown as an error, on the same page.
			JSAUser user;
			try
			{
				// AccessCode is sent on every attempt, including before the access code field has
				// been shown.
				user = await _RestService.UserLogin(Username, Password, AccessCode);
			}
			catch
			{
				await DisplayRequestError();
				return;
			}

			await ProcessUserAfterLogin(user);
		}

		/// <summary>
		/// Checks stop at the first empty field, so at most one alert appears; whitespace-only
		/// input counts as empty. Example: username "  " and an empty password produce only the
		/// username alert.
		/// </summary>
		private async Task<bool> IsLoginFormValid()
		{
			if (string.IsNullOrWhiteSpace(Username))
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleUsername,
					string.Empty,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return false;
			}

			if (string.IsNullOrWhiteSpace(Password))
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitlePassword,
					string.Empty,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return false;
			}

			if (IsAccessCodeShown && string.IsNullOrWhiteSpace(AccessCode))
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleAccessCode,
					string.Empty,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return false;
			}

			return true;
		}

		/// <summary>
		/// UserId carries either a status string or a real id: the null check must come first, each
		/// listed status ends in an alert and return, and any other value is treated as a
		/// successful sign-in.
		/// </summary>
		private async Task ProcessUserAfterLogin(JSAUser user)
		{
			if (user == null || user.UserId == "Invalid")
			{
				// A failed credential check overwrites the stored UUID with a fixed value before
				// the alert.
				Variables.UUID = "xxxxxx";

				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleInvalid,
					SafetyJSA.LocalizationResources.AppResources.MsgInvalidUserNamePassword,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			if (user.UserId == "Invalid UUID" || user.UserId == "New Device")
			{
				// Showing the field makes the next Login require and send an access code; the
				// stored UUID is taken from TabletUUID on tablets and from UUID otherwise.
				IsAccessCodeShown = true;

				Variables.UUID = Variables.IsTablet() ? user.TabletUUID : user.UUID;

				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleAccessCodeRequired,
					SafetyJSA.LocalizationResources.AppResources.MsgAccessCodeRequired,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			// Leaves the session and the shown access code field as they are, so the user can
			// correct the code and retry.
			if (user.UserId == "Invalid Access Code")
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleInvalidAccessCode,
					SafetyJSA.LocalizationResources.AppResources.MsgInvalidAccessCode,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			// This status and both expiry statuses clear any stored session through
			// Variables.Logout before their alert.
			if (user.UserId == "Account On Hold")
			{
				SetVariablesAfterLogout();

				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleAccountOnHold,
					SafetyJSA.LocalizationResources.AppResources.MsgAccountOnHold,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			if (user.UserId == "Expired")
			{
				SetVariablesAfterLogout();

				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleExpiredAccount,
					$"{SafetyJSA.LocalizationResources.AppResources.MsgExpired}:\r\n\r\n {SafetyJSA.LocalizationResources.AppResources.SubscribePhoneNumber}\r\n\r\n{"sales@vendor.example"}",
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			if (user.UserId == "Expired Account")
			{
				SetVariablesAfterLogout();

				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleExpiredAccount,
					SafetyJSA.LocalizationResources.AppResources.MsgExpiredAccount,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			// Variables must be loaded first, because the user info passed to the Sentry logger is
			// read back from Variables.
			SetVariablesAfterLogin(user);
			_SentryLogger.AddUserInfo(Variables.JSAUserId.ToString(), Variables.UsersEmail, Variables.UsersLogin);

			await _DialogService.DisplayAlert(
				SafetyJSA.LocalizationResources.AppResources.TitleLoginSuccess,
				SafetyJSA.LocalizationResources.AppResources.MsgLoginSuccess,
				SafetyJSA.LocalizationResources.AppResources.BtnOK);

			LoggedInAsName = Variables.UsersFullName;
			IsLoginShown = false;
			IsLogoutShown = true;
			IsDeleteShown = Variables.SelectedApp != 2;

			// The menu is fetched last, through the current AppShell, after the flags have
			// switched to the signed-in layout.
			await (AppShell.Current as AppShell).GetMenuHttp();
		}

		private void SetVariablesAfterLogin(JSAUser user)
		{
			// The session token is passed alongside the user it was read from.
			Variables.LoadVariablesAfterSuccessfulLogin(user, user.SessionToken);
		}

		private void SetVariablesAfterLogout()
		{
			Variables.Logout();
		}

		/// <summary>
		/// Shared by Login and ResetPassword for a request that throws.
		/// </summary>
		private Task DisplayRequestError()
		{
			return _DialogService.DisplayAlert(
				SafetyJSA.LocalizationResources.AppResources.TitleError,
				SafetyJSA.LocalizationResources.AppResources.ErrorOccurredMsg,
				SafetyJSA.LocalizationResources.AppResources.BtnOK);
		}

		private Task LoginAssistance()
		{
			// The "///" prefix makes this an absolute Shell route, as with the other navigations
			// in this class.
			return Routing.NavigateTo("///loginassistance");
		}

		private Task CreateAccount()
		{
			return Routing.NavigateTo("///registration");
		}

		private async Task SsoLogin()
		{
			try
			{
				// A fresh value per attempt; the "N" format gives 32 hex digits without hyphens,
				// so it can go into the query string as is.
				var state = Guid.NewGuid().ToString("N");
				var authUrl = new Uri($"{RestService.LoginHost}/common/oauth2/authorize?client_id=YOUR_AZURE_CLIENT_ID&response_type=code&redirect_uri=safetyjsa://auth&scope=openid&state={state}&response_mode=query");
				var successUrl = new Uri("safetyjsa://auth");
				var result = await WebAuthenticator.AuthenticateAsync(authUrl, successUrl);

				// A redirect without this attempt's state, or with an error in place of a code, is
				// not a sign-in.
				if (result?.Properties.GetValueOrDefault("state") != state || !result.Properties.TryGetValue("code", out var loginCode))
				{
					await _DialogService.DisplayAlert(
						SafetyJSA.LocalizationResources.AppResources.TitleAlert,
						SafetyJSA.LocalizationResources.AppResources.MsgInvalidLogin,
						SafetyJSA.LocalizationResources.AppResources.BtnOK);

					return;
				}

				// The code is exchanged for tokens next, and is valid only with the same client id
				// and redirect URI used above.
				await ProcessSsoCode(loginCode);
			}
			catch (TaskCanceledException)
			{
				// do nothing
			}
		}

		/// <summary>
		/// Posts the form to the token endpoint; an empty response or a missing IdToken ends with
		/// the invalid-login alert before any state is stored.
		/// </summary>
		private async Task ProcessSsoCode(string code)
		{
			var microsoftFormValues = new Dictionary<string, string>()
			{
				{ "grant_type", "authorization_code" },
				{ "client_id", "YOUR_AZURE_CLIENT_ID" },
				{ "code", code },
				{ "redirect_uri", "safetyjsa://auth" }
			};

			var microsoftResponse = await _RestService.PostWebServiceAsync($"{RestService.LoginHost}/common/oauth2/token", microsoftFormValues);
			var microsoftAuthResponse = string.IsNullOrWhiteSpace(microsoftResponse)
				? null
				: JsonConvert.DeserializeObject<MicrosoftAuthResponse>(microsoftResponse);

			if (string.IsNullOrWhiteSpace(microsoftAuthResponse?.IdToken))
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleAlert,
					SafetyJSA.LocalizationResources.AppResources.MsgInvalidLogin,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			// An id token is a JWT of header.payload.signature, so index 1 is the payload segment
			// handed to ProcessLoginTokenAsync.
			var tokenParts = microsoftAuthResponse.IdToken.Split('.');

			// Access and refresh tokens are stored before the user lookup, so they remain set even
			// when that lookup returns null.
			Variables.AccessToken = microsoftAuthResponse.AccessToken;
			Variables.RefreshToken = microsoftAuthResponse.RefreshToken;

			var user = await _RestService.ProcessLoginTokenAsync(tokenParts[1]);

			// A null user ends with the same invalid-login alert; otherwise the user takes the
			// same status handling as password sign-in.
			if (string.IsNullOrWhiteSpace(microsoftResponse) || user == null)
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleAlert,
					SafetyJSA.LocalizationResources.AppResources.MsgInvalidLogin,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			await ProcessUserAfterLogin(user);
		}

		/// <summary>
		/// The username is required because the reset is requested by that value. The confirmation
		/// alert appears regardless of what the service returns, once the request has been sent.
		/// </summary>
		private async Task ResetPassword()
		{
			if (string.IsNullOrWhiteSpace(Username))
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleNotification,
					SafetyJSA.LocalizationResources.AppResources.EmailRequiredMsg,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);

				return;
			}

			try
			{
				// A thrown request shows the generic error and skips the confirmation alert.
				await _RestService.ResetPassword(Username);
			}
			catch
			{
				await DisplayRequestError();
				return;
			}

			await _DialogService.DisplayAlert(
				SafetyJSA.LocalizationResources.AppResources.TitleNotification,
				SafetyJSA.LocalizationResources.AppResources.MsgResetPassword,
				SafetyJSA.LocalizationResources.AppResources.BtnOK);
		}

		/// <summary>
		/// Clears Variables and the logger's user info before switching the flags, then alerts and
		/// navigates to the login route; successful account deletion reuses this whole sequence.
		/// </summary>
		private async Task Logout()
		{
			SetVariablesAfterLogout();
			_SentryLogger.RemoveUserInfo();

			LoggedInAsName = string.Empty;
			IsLogoutShown = false;
			IsDeleteShown = false;
			IsLoginShown = true;

			await _DialogService.DisplayAlert(
				SafetyJSA.LocalizationResources.AppResources.TitleNotification,
				SafetyJSA.LocalizationResources.AppResources.MsgLogout,
				SafetyJSA.LocalizationResources.AppResources.BtnOK);

			await Routing.NavigateTo("///login");
		}

		/// <summary>
		/// Nothing is sent unless the user confirms. Any exception, from the dialog or the service,
		/// shows the same error alert as an unexpected reply.
		/// </summary>
		private async Task<string> TryDeleteAccountOnRestService()
		{
			try
			{
				var answer = await _DialogService.DisplayYesNoAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleDeleteAcount,
					SafetyJSA.LocalizationResources.AppResources.MsgDeleteAcount,
					SafetyJSA.LocalizationResources.AppResources.BtnDelete,
					SafetyJSA.LocalizationResources.AppResources.BtnCancel);

				if (answer)
				{
					var result = await _RestService.DeleteAccount(Variables.JSAUserId);
					// Only the quoted word counts as success once leading CR/LF are trimmed.
					// Example: "\r\n\"Success\"" trims to "\"Success\"" and matches, while a bare
					// Success without quotes shows the error.
					var response = result.TrimStart('\r', '\n');

					if (response == "\"Success\"")
					{
						await _DialogService.DisplayAlert(
							SafetyJSA.LocalizationResources.AppResources.TitleNotification,
							SafetyJSA.LocalizationResources.AppResources.MsgSuccessDeleteAccount,
							SafetyJSA.LocalizationResources.AppResources.BtnOK);

						await Logout();
					}
					else
					{
						await _DialogService.DisplayAlert(
							SafetyJSA.LocalizationResources.AppResources.TitleError,
							SafetyJSA.LocalizationResources.AppResources.MsgErrorDeleteAcount,
							SafetyJSA.LocalizationResources.AppResources.BtnOK);
					}
				}
			}
			catch
			{
				await _DialogService.DisplayAlert(
					SafetyJSA.LocalizationResources.AppResources.TitleError,
					SafetyJSA.LocalizationResources.AppResources.MsgErrorDeleteAcount,
					SafetyJSA.LocalizationResources.AppResources.BtnOK);
			}

			return null;
		}

		/// <summary>
		/// Flips the mask and the button image together; it finishes without awaiting anything.
		/// </summary>
		private async Task RevealPassword()
		{
			if (IsPassword)
			{
				ShowHideImg = _RevealImg;
				IsPassword = false;
			}
			else
			{
				ShowHideImg = _ConcealImg;
				IsPassword = true;
			}
		}
		#endregion

	}
}
