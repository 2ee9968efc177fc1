/*
 * Adds web-service work to IDataProvider. This covers posting form parameters to a URI, login,
 * password reset, registration, account deletion, menus, raw bytes and photo URLs. It also covers
 * PDF preview, email, approval requests and user search and management. As an IDataProvider, an
 * instance can be given to IDataProviderObservable.SetNewProvider like any other provider.
 */
using SafetyJSA.Models;
using MenuItem = SafetyJSA.Models.MenuItem;

namespace SafetyJSA.Services;

public interface IRestService : IDataProvider
{
    //
    // Core JSA.NET functionality
    //
    Task<string> PostWebServiceAsync(string uri, Dictionary<string, string> parameters);

    Task<List<MenuItem>> GetMenuAsync();

    Task<JSAUser> ProcessLoginTokenAsync(string token);

    Task ResetPassword(string username);

    Task<bool> VerifyUUIDAsync();

    /// <summary>
    /// Returns the same dictionary type that PostWebServiceAsync takes, so its result can be filled
    /// in and posted.
    /// </summary>
    Dictionary<string, string> CreateServiceParameters();

    /// <summary>
    /// accessCode is an empty string when left out.
    /// </summary>
    Task<JSAUser> UserLogin(string username, string password, string accessCode = "");

    Task<string> DeleteAccount(int jsauserid);

    Task<HttpResponse<RegistrationView>> RegisterAsync(RegistrationView registration);

    //
    // Photo functionality
    //
    Task<byte[]> GetBytes(string url);

    Task<string> GetPreviewUrl(int topicId, string topicName);

    string GetPhotoUrl(string filePath);

    /// <summary>
    /// All CC addresses come as one comma-delimited string, while IVariables keeps three separate
    /// CC slots.
    /// </summary>
    Task<bool> Email(int topicId, string topicName, string email, string commaDelimitedCCEmails, string format);

    Task<bool> DeletePhoto(int topicId);

    Task<bool> UploadPhoto(int topicId, byte[] photo);

    //
    // Sync functionality
    //
    Task<List<JSAUser>> GetUsers(string searchTerms);

    Task<List<JSAUser>> GetUsersBySearch(int topicId, int[] groupIds, string searchTerms);

    Task<bool> Save(JSAUser user);

    /// <summary>
    /// Returns a string, like DeleteAccount, while Save(JSAUser) returns a bool.
    /// </summary>
    Task<string> Delete(JSAUser user);

    Task<List<UserGroup>> GetAllUserGroups();

    Task<bool> RequestApproval(int topicId);
    Task<byte[]> GetByteArrayAsync(string uri);
}
