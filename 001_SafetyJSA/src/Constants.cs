using SQLite;

namespace SafetyJSA
{
	/// <summary>
	/// Every member is const, so its value is copied into calling code at compile time and a change
	/// needs a rebuild of everything that uses it.
	/// </summary>
	public class Constants
	{
		public const string ServerDomain = "https://login.jsaserver.example/";
		public const string SystemKeyPassword = "YOUR_SYSTEM_KEY_PASSWORD"; 
		public const string SafetyDocsProductId = "4"; // in cms, product id 4 == JSA

        public const string OAuthTokenURL = "https://login.microsoftonline.com/common/oauth2/token"; //step 2 url, the channel we use to exchange our code for an access token  
		public const string OAuthLoginURL = "https://login.microsoftonline.com/common/oauth2/authorize"; //step 1 url, initial login page
        public const string OAuthClientId = "YOUR_OAUTH_CLIENT_ID"; //client id registered with login.Microsoft.com
        public const string OAuthResponseUrl = "safetyjsa://auth"; //URL registered with login.microsoft.com for the response when we've completed the log in

        public const string SentryDsn = "YOUR_SENTRY_DSN";

        /// <summary>
        /// Create makes the database file when it is missing, and SharedCache lets connections in
        /// this process share one cache.
        /// </summary>
        public const SQLiteOpenFlags Flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache;

        /// <summary>
        /// Flags and codes below are single-letter strings, and comparisons against stored data
        /// must match their exact case.
        /// </summary>
        public const string Yes = "Y";
        public const string No = "N";

        public const string Online = "online";
        public const string Offline = "offline";

        public const string StatusApproved = "A";
        public const string StatusPending = "P";

        public const string RiskLetterLow = "L";
        public const string RiskLetterMedium = "M";
        public const string RiskLetterHigh = "H";

        public const int FreeAccountsStartingAccountId = 100000;

        public const string DialogOK = "OK";
        public const string DialogCancel = "Cancel";

        // JSA source
        public const string JSASourceStandard = "Standard";
        public const string JSASourceJSABank = "JSA Bank";

        // litteral routes
        public const string ListPageRoute = "///jsa";
        public const string ManageUsersPageRoute = "///manageusers";
        public const string LoadingPageRoute = "//loading";
        public const string LoginPageRoute = "///login";
        public const string SettingsPageRoute = "///settings";
        public const string RegistrationPageRoute = "///registration";
        public const string LoginAssistance = "///loginassistance";

        // short routes for signaling where to go in various pages
        public const string EditPageRoute = "edit";
        public const string AddEditPPERoute = "addeditppe";
        public const string AddEditTrainingRoute = "addedittraining";
        public const string AddEditChemicalRoute = "addeditchemical";
        public const string AddEditPhotoRoute = "addeditphoto";
        public const string AddEditTasksRoute = "addedittasks";
        public const string AddEditHazardsRoute = "addedithazards";
        public const string AddEditControlsRoute = "addeditcontrols";
        public const string CreateNewRoute = "createnew";

        // contact phone number and email
        public const string SubscribePhoneNumber = "(555) 010-0000 ext. 1";
        public const string SalesEmailAddress = "sales@jsaserver.example";

        /// <summary>
        /// Renaming this key loses each user's saved language choice.
        /// </summary>
        public const string LanguageKeyName = "UserPreferedLanguage";
    }
}
