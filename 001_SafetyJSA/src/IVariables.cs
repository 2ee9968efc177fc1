/*
 * Declares the shared session and settings state: login tokens and identifiers, user details,
 * document options, three CC email slots and photo-cropping flags. Most members can be read and
 * set. IsPaidAccountAndIsOnline, IsValvoToEHS, AppVersion and SelectedApp can only be read.
 * LoadVariablesAfterSuccessfulLogin takes a JSAUser and a session token, and Logout sits beside
 * it.
 */
using SafetyJSA.Models;

namespace SafetyJSA;

public interface IVariables
{
    string AccessToken { get; set; }
    int AccountID { get; set; }
    int Auth { get; set; }
    int JSAUserId { get; set; }
    string PassCode { get; set; }
    string RefreshToken { get; set; }
    string UsersEmail { get; set; }
    string UsersFullName { get; set; }
    string UsersLogin { get; set; }
    string UUID { get; set; }
    int AddHazards { get; set; }
    int AddControls { get; set; }
    string DocTitle { get; set; }
    string RequireApprovals { get; set; }
    string ApprovalLevel { get; set; }
    string OnlineStatus { get; set; }
    string EmailCC1 { get; set; }
    string EmailCC2 { get; set; }
    string EmailCC3 { get; set; }
    bool AutoCropPhotos { get; set; }
    bool EditDescriptionAfterAutoCrop { get; set; }
    bool IsFreeAccount { get; set; }
    /// <summary>
    /// Read-only: worked out from the account and OnlineStatus.
    /// </summary>
    bool IsPaidAccountAndIsOnline { get; }
    bool IsValvoToEHS { get; }
    string SessionToken { get; set; }
    /// <summary>
    /// The installed version with a "V " prefix; the same value as the static Variables.AppVersion.
    /// </summary>
    string AppVersion { get; }

    bool IsTablet();
    bool IsSpanish();
    string JobStat { get; set; }
    int SelectedApp { get; }
    void Logout();
    /// <summary>
    /// The user and the session token come in together here, but SessionToken also has its own
    /// setter, so either route can change it.
    /// </summary>
    void LoadVariablesAfterSuccessfulLogin(JSAUser user, string sessionToken);
}
