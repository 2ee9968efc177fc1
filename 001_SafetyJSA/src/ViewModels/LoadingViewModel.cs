/*
 * Decides at startup whether stored credentials still hold. First it flags free accounts by
 * AccountID. It then verifies the refresh-token session or, when there is no token, a stored login
 * with Auth equal to 1, and sends the user to the login route when neither succeeds. On success it
 * loads the shell menu and attaches the user's id, email and login to the error logger.
 */
using Quararel.Maui.Logging;
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels
{
    class LoadingViewModel : BaseViewModel
    {
        private readonly IIdentityService _IdentityService;
        private readonly ISentryLogger _SentryLogger;

        public LoadingViewModel(IRoutingService navigationService = null,
                IVariables variables = null,
                IIdentityService identityService = null,
                ISentryLogger sentryLogger = null)
            : base(navigationService, variables)
        {
            _IdentityService = identityService ?? Splat.Locator.Current.GetService<IIdentityService>();
            _SentryLogger = sentryLogger ?? Splat.Locator.Current.GetService<ISentryLogger>();
        }

        public LoadingViewModel() : this(null, null, null, null)
        { }

        protected override async Task OnPageAppearing()
        {
            // Account ids of 100000 and above are free accounts; for example, 100000 is free and
            // 99999 is not.
            if (Variables.AccountID >= 100000)
                Variables.IsFreeAccount = true;
            else
                Variables.IsFreeAccount = false;

            // A stored refresh token takes precedence; the login check runs only when no token is
            // stored.
            if (!string.IsNullOrWhiteSpace(Variables.RefreshToken))
            {
                var isAuthenticated = await _IdentityService.VerifyAccessToken();
                if(!isAuthenticated)
                    await Routing.NavigateTo("///login");

                if (isAuthenticated)
                {
                    await (Shell.Current as AppShell).GetMenuHttp();
                    _SentryLogger.AddUserInfo(Variables.JSAUserId.ToString(), Variables.UsersEmail, Variables.UsersLogin);
                }
            }
            else if(!string.IsNullOrWhiteSpace(Variables.UsersLogin) && Variables.Auth == 1)
            {
                // Authentication here needs a stored login and Auth equal to 1; any other case
                // goes to the login route.
                var isAuthenticated = await _IdentityService.VerifyLogin();
                if (isAuthenticated)
                {
                    await (Shell.Current as AppShell).GetMenuHttp();
                    _SentryLogger.AddUserInfo(Variables.JSAUserId.ToString(), Variables.UsersEmail, Variables.UsersLogin);
                }

                if (!isAuthenticated)
                    await Routing.NavigateTo("///login");
                
            }
            else
                await Routing.NavigateTo("///login");
        }
    }
}
