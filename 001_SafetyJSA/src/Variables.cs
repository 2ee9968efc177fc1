using System.ComponentModel;
using System.Runtime.CompilerServices;
using SafetyJSA.Models;

namespace SafetyJSA;

/// <summary>
/// The IVariables of this app. Every stored value lives in Preferences under the property's own
/// name, so a session survives a restart; Logout removes the session keys only, so the device
/// UUID, the online/offline mode, the copy addresses and the photo settings stay.
/// </summary>
public class Variables : IVariables, INotifyPropertyChanged
{
    #region Private Fields
    private static readonly string[] _SessionKeys =
    {
        nameof(AccessToken), nameof(RefreshToken), nameof(SessionToken), nameof(Auth),
        nameof(AccountID), nameof(JSAUserId), nameof(PassCode), nameof(UsersEmail),
        nameof(UsersFullName), nameof(UsersLogin), nameof(AddHazards), nameof(AddControls),
        nameof(DocTitle), nameof(RequireApprovals), nameof(ApprovalLevel), nameof(IsFreeAccount)
    };
    #endregion Private Fields

    #region Constructors
    public Variables()
    {
        // The device identifier the server binds the account to; made once per install and kept
        // through logouts.
        if (!Preferences.ContainsKey(nameof(UUID)))
        {
            UUID = Guid.NewGuid().ToString();
        }
    }
    #endregion Constructors

    #region Properties
    /// <summary>
    /// The installed app version with a "V " prefix, e.g. "V 2.3.1"; the database code strips the
    /// prefix before parsing it as a Version.
    /// </summary>
    public static string AppVersion => $"V {AppInfo.VersionString}";

    string IVariables.AppVersion => AppVersion;

    public string AccessToken { get => Get<string>(null); set => Set(value); }
    public int AccountID { get => Get(0); set => Set(value); }
    public int Auth { get => Get(0); set => Set(value); }
    public int JSAUserId { get => Get(0); set => Set(value); }
    public string PassCode { get => Get<string>(null); set => Set(value); }
    public string RefreshToken { get => Get<string>(null); set => Set(value); }
    public string UsersEmail { get => Get<string>(null); set => Set(value); }
    public string UsersFullName { get => Get<string>(null); set => Set(value); }
    public string UsersLogin { get => Get<string>(null); set => Set(value); }
    public string UUID { get => Get<string>(null); set => Set(value); }
    public int AddHazards { get => Get(0); set => Set(value); }
    public int AddControls { get => Get(0); set => Set(value); }
    public string DocTitle { get => Get<string>(null); set => Set(value); }
    public string RequireApprovals { get => Get<string>(null); set => Set(value); }
    public string ApprovalLevel { get => Get<string>(null); set => Set(value); }
    public string EmailCC1 { get => Get<string>(null); set => Set(value); }
    public string EmailCC2 { get => Get<string>(null); set => Set(value); }
    public string EmailCC3 { get => Get<string>(null); set => Set(value); }
    public bool AutoCropPhotos { get => Get(false); set => Set(value); }
    public bool EditDescriptionAfterAutoCrop { get => Get(false); set => Set(value); }
    public string SessionToken { get => Get<string>(null); set => Set(value); }
    public string JobStat { get => Get<string>(null); set => Set(value); }

    /// <summary>
    /// A new install works online; only the Settings switch (not offered to free accounts) takes
    /// it offline.
    /// </summary>
    public string OnlineStatus
    {
        get => Get(Constants.Online);
        set
        {
            Set(value);
            OnPropertyChanged(nameof(IsPaidAccountAndIsOnline));
        }
    }

    /// <summary>
    /// Set at start-up by the loading page and at each login from the account id.
    /// </summary>
    public bool IsFreeAccount
    {
        get => Get(false);
        set
        {
            Set(value);
            OnPropertyChanged(nameof(IsPaidAccountAndIsOnline));
        }
    }

    public bool IsPaidAccountAndIsOnline => !IsFreeAccount && OnlineStatus == Constants.Online;

    /// <summary>
    /// This build is the stand-alone SafetyJSA app.
    /// </summary>
    public int SelectedApp => (int)Apps.Single;

    /// <summary>
    /// The Valvoto EHS look belongs to the EHS variant only.
    /// </summary>
    public bool IsValvoToEHS => SelectedApp == (int)Apps.EHS;
    #endregion Properties

    #region Methods
    public bool IsTablet() => DeviceInfo.Idiom == DeviceIdiom.Tablet;

    /// <summary>
    /// True when the saved language is Spanish ("es" or a regional "es-XX").
    /// </summary>
    public bool IsSpanish()
    {
        var language = Preferences.Get(Constants.LanguageKeyName, null);

        return language != null && language.Split('-')[0] == nameof(Languages.es);
    }

    public void Logout()
    {
        foreach (var key in _SessionKeys)
        {
            Preferences.Remove(key);
        }

        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Stores the session from the login reply. The account and user ids arrive as numeric
    /// strings; the free-account flag is worked out again for the account just signed in.
    /// </summary>
    public void LoadVariablesAfterSuccessfulLogin(JSAUser user, string sessionToken)
    {
        AccountID = int.TryParse(user.AccountId, out var accountId) ? accountId : 0;
        JSAUserId = int.TryParse(user.JSAUserId, out var jsaUserId) ? jsaUserId : 0;
        UsersLogin = user.Username;
        UsersEmail = user.Email;
        UsersFullName = $"{user.FirstName} {user.LastName}".Trim();
        AddHazards = user.AllowAddHazards ?? 0;
        AddControls = user.AllowAddControls ?? 0;
        DocTitle = user.DocumentTitle;
        RequireApprovals = user.RequireApprovals;
        ApprovalLevel = user.ApprovalLevel;
        SessionToken = sessionToken;
        IsFreeAccount = AccountID >= Constants.FreeAccountsStartingAccountId;
        Auth = 1;
    }

    private static T Get<T>(T defaultValue, [CallerMemberName] string key = "")
        => Preferences.Default.Get(key, defaultValue);

    private void Set<T>(T value, [CallerMemberName] string key = "")
    {
        Preferences.Default.Set(key, value);
        OnPropertyChanged(key);
    }
    #endregion Methods

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    #endregion INotifyPropertyChanged
}
