/*
 * Wraps the JSA web service: each public method builds form fields, posts them with a new
 * HttpClient that carries the bearer session token, and turns the reply into a list, single item,
 * raw string, success flag or number. Most calls start from CreateServiceParameters, which fills
 * in account, user and device identity from the shared IVariables, then add their own fields.
 * Every response body that is read passes through GetJsonString before Json.NET parses it or the
 * caller sees it. Failed statuses mostly become null, default, false or 0, and a 401 on those
 * paths also runs the optional unauthorized command with the response's reason phrase.
 * VerifyUUIDAsync, GetBytes and GetByteArrayAsync throw on other failures instead, and
 * ResetPassword ignores the reply.
 */
using Newtonsoft.Json;
using SafetyJSA.Models;
using MenuItem = SafetyJSA.Models.MenuItem;
using Quararel.Maui.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Splat;
using SafetyJSA.Services;
using System.Windows.Input;

namespace SafetyJSA.Services;

public class RestService : IRestService, IDataProvider
{
    /// <summary>
    /// False because every data call here goes straight to the server; this class keeps no local
    /// copy of anything it fetches.
    /// </summary>
    public bool SupportsOfflineUse => false;

    /// <summary>
    /// A plain settable flag. No method in this class reads or changes it.
    /// </summary>
    public bool IsSynchronizing { get; set; }

    #region URLS

    // The API host; JSA_API_HOST points the app at another server (such as the stand-in in stubs/JsaServer).
    internal static string ApiHost => Environment.GetEnvironmentVariable("JSA_API_HOST") ?? "https://api.jsaportal.example";
    // The Microsoft sign-in host; JSA_LOGIN_HOST points the sign-in elsewhere.
    internal static string LoginHost => Environment.GetEnvironmentVariable("JSA_LOGIN_HOST") ?? "https://login.microsoftonline.com";
    /// <summary>
    /// Every URL is recomputed on each read, because ApiHost reads the environment variable each
    /// time. A change to JSA_API_HOST therefore applies to the next request. With it unset, this
    /// yields the default host followed by /SafetyDocs.asmx/GetActiveSafetyDocs; all the others sit
    /// under /jsa.asmx/.
    /// </summary>
    internal static string SafetyDocsUrl => $"{ApiHost}/SafetyDocs.asmx/GetActiveSafetyDocs";
    internal static string GetMenuUrl => $"{ApiHost}/jsa.asmx/GetMenu";
   internal static string ProcessLoginTokenUrl => $"{ApiHost}/jsa.asmx/processloginToken";
    internal static string UserLoginUrl => $"{ApiHost}/jsa.asmx/UserLogin";
    internal static string DeleteAccountUrl => $"{ApiHost}/jsa.asmx/DeleteAccount";
    internal static string ResetPasswordUrl => $"{ApiHost}/jsa.asmx/ResetPassword";
    internal static string VerifyUUIDUrl => $"{ApiHost}/jsa.asmx/VerifyUUID";
    internal static string LoginHelpUrl => $"{ApiHost}/jsa.asmx/LoginHelp";
    /// <summary>
    /// The only public URL, so code outside the assembly can read it. No method in this class posts
    /// to it.
    /// </summary>
    public static string GetAdsUrl => $"{ApiHost}/jsa.asmx/GetAds";
    internal static string CreateAccountUrl => $"{ApiHost}/jsa.asmx/CreateAccount";
    internal static string CreateJSAAccountUrl => $"{ApiHost}/jsa.asmx/CreateJSAAccount";
    internal static string GetJSATopicsUrl => $"{ApiHost}/jsa.asmx/GetJSATopics";
    internal static string GetJSATasksUrl => $"{ApiHost}/jsa.asmx/GetJSATasks";
    internal static string GetJSAPPEUrl => $"{ApiHost}/jsa.asmx/GetJSAPPE";
    internal static string GetJSATrainingUrl => $"{ApiHost}/jsa.asmx/GetJSATraining";
    internal static string GetJSAChemicalUrl => $"{ApiHost}/jsa.asmx/GetJSAChemical";
    internal static string GetJSAPhotosUrl => $"{ApiHost}/jsa.asmx/GetJSAPhotos";
    internal static string CreateJSATopicUrl => $"{ApiHost}/jsa.asmx/CreateJSATopic";
    internal static string CreateJSATopicFromBankUrl => $"{ApiHost}/jsa.asmx/CreateJSATopicFromBank";
    internal static string PreviewJSAReportUrl => $"{ApiHost}/jsa.asmx/PreviewJSAReport";
    internal static string EmailJSAReportNewUrl => $"{ApiHost}/jsa.asmx/EmailJSAReportNew";
    internal static string GetJSAUsersGroupsUrl => $"{ApiHost}/jsa.asmx/GetJSAUsersGroups";
    internal static string GetJSAUsersForGroupsUrl => $"{ApiHost}/jsa.asmx/GetJSAUsersForGroups";
    internal static string GetJSAUsersForGroupsBySearchUrl => $"{ApiHost}/jsa.asmx/GetJSAUsersForGroupsBySearch";
    internal static string UpdateJSATopicUsersUrl => $"{ApiHost}/jsa.asmx/UpdateJSATopicUsers";
    internal static string DeletePhotoUrl => $"{ApiHost}/jsa.asmx/DeletePhoto";
    internal static string SignatureAndPhotoFileUploadUrl => $"{ApiHost}/jsa.asmx/SignatureAndPhotoFileUpload";
    internal static string GetJSATopicUsersUrl => $"{ApiHost}/jsa.asmx/GetJSATopicUsers";
    internal static string DeleteJSATopicUsersSignatureUrl => $"{ApiHost}/jsa.asmx/DeleteJSATopicUsersSignature";
    internal static string UpdateJSAPPEUrl => $"{ApiHost}/jsa.asmx/UpdateJSAPPE";
    internal static string DeleteJSAPPEUrl => $"{ApiHost}/jsa.asmx/DeleteJSAPPE";
    internal static string UpdateJSATrainingUrl => $"{ApiHost}/jsa.asmx/UpdateJSATraining";
    internal static string DeleteJSATrainingUrl => $"{ApiHost}/jsa.asmx/DeleteJSATraining";
    internal static string GetJSAChemicalsUrl => $"{ApiHost}/jsa.asmx/GetJSAChemicals";
    internal static string UpdateJSAChemicalUrl => $"{ApiHost}/jsa.asmx/UpdateJSAChemical";
    internal static string DeleteJSAChemicalUrl => $"{ApiHost}/jsa.asmx/DeleteJSAChemical";
    internal static string DeleteJSAPhotoUrl => $"{ApiHost}/jsa.asmx/DeleteJSAPhoto";
    internal static string FileUploadUrl => $"{ApiHost}/jsa.asmx/FileUpload";
    internal static string UpdateJSATaskUrl => $"{ApiHost}/jsa.asmx/UpdateJSATask";
    internal static string DeleteJSATaskUrl => $"{ApiHost}/jsa.asmx/DeleteJSATask";
    internal static string UpdateJSATaskNumberUrl => $"{ApiHost}/jsa.asmx/UpdateJSATaskNumber";
    internal static string GetJSATaskHazardsUrl => $"{ApiHost}/jsa.asmx/GetJSATaskHazards";
    internal static string UpdateJSATaskHazardUrl => $"{ApiHost}/jsa.asmx/UpdateJSATaskHazard";
    /// <summary>
    /// The property name and the endpoint name differ: SaveNewHazard posts to AddJSAHazard.
    /// </summary>
    internal static string AddJSATaskHazardUrl => $"{ApiHost}/jsa.asmx/AddJSAHazard";
    internal static string DeleteJSATaskHazardUrl => $"{ApiHost}/jsa.asmx/DeleteJSATaskHazard";
    internal static string GetJSATaskHazardControlsUrl => $"{ApiHost}/jsa.asmx/GetJSATaskHazardControls";
    internal static string UpdateJSATaskHazardControlUrl => $"{ApiHost}/jsa.asmx/UpdateJSATaskHazardControl";
    /// <summary>
    /// As with hazards, SaveNewControl posts to the AddJSAControl endpoint, not one named after the
    /// property.
    /// </summary>
    internal static string AddJSATaskHazardControlUrl => $"{ApiHost}/jsa.asmx/AddJSAControl";
    internal static string DeleteJSATaskHazardControlUrl => $"{ApiHost}/jsa.asmx/DeleteJSATaskHazardControl";
    internal static string GetJSABankGroupsUrl => $"{ApiHost}/jsa.asmx/GetJSABankGroups";
    internal static string GetJSABankTopicsByGroupUrl => $"{ApiHost}/jsa.asmx/GetJSABankTopicsByGroup";
    internal static string DeleteJSATopicUrl => $"{ApiHost}/jsa.asmx/DeleteJSATopic";
    internal static string CloneJSATopicUrl => $"{ApiHost}/jsa.asmx/CloneJSATopic";
    internal static string GetJSAUsersUrl => $"{ApiHost}/jsa.asmx/GetJSAUsers";
    internal static string UpdateJSAUserUrl => $"{ApiHost}/jsa.asmx/UpdateJSAUser";
    internal static string DeleteJSAUserUrl => $"{ApiHost}/jsa.asmx/DeleteJSAUser";
    internal static string RequestApprovalUrl => $"{ApiHost}/jsa.asmx/RequestApproval";


    #endregion

    /// <summary>
    /// Shared session and device state: AccountID, JSAUserId, UUID, UsersLogin, SessionToken and
    /// IsTablet. Values are read when each request is built, so a login that updates them affects
    /// the very next call.
    /// </summary>
    private readonly IVariables _Variables;
    /// <summary>
    /// Stays null when the constructor gets no command. TryHandleUnauthorizedResponse checks for
    /// that before executing it.
    /// </summary>
    private readonly ICommand _unauthorizedCommand;
    public RestService(IVariables? variables = null, ICommand? unauthorizedCommand = null)
    {
        // Without an explicit argument the variables come from the Splat locator at construction
        // time, so IVariables must already be registered by then.
        _Variables = variables ?? Splat.Locator.Current.GetService<IVariables>();
        if (unauthorizedCommand != null)
        {
            _unauthorizedCommand = unauthorizedCommand;
        }
    }

    /// <summary>
    /// Sends only the identity fields. Returns null on a failed status.
    /// </summary>
    public async Task<List<MenuItem>?> GetMenuAsync()
    {
        var parameters = CreateServiceParameters();

        return await PostAndReturnList<MenuItem>(GetMenuUrl, parameters);
    }

    /// <summary>
    /// Exchanges a sign-in token for the matching user. It sends only syskey and token, not the
    /// account, user and UUID fields the other calls carry. The result is null on a failed status,
    /// a null parse or an empty list.
    /// </summary>
    public async Task<JSAUser?> ProcessLoginTokenAsync(string token)
    {
        var parameters = new Dictionary<string, string>()
        {
            { "syskey", "YOUR_SYSKEY" },
            { "token", token }
        };

        // The client is disposed when the method returns. It carries a bearer header only if a
        // session token is already held.
        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(ProcessLoginTokenUrl, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return null;
        }

        // The reply is a JSON array; only its first user is used.
        var users = JsonConvert.DeserializeObject<List<JSAUser>>(await GetJsonString(httpResponse));
        return users?.FirstOrDefault();
    }

    /// <summary>
    /// Posts the credentials together with the device UUID and a tablet flag of "1" or "0". Returns
    /// the first user in the reply, or null when the request fails or the list is empty.
    /// </summary>
    public async Task<JSAUser?> UserLogin(string username, string password, string accessCode = "")
    {
        var parameters = new Dictionary<string, string>()
        {
            { "username", username },
            { "password", password },
            { "uuid", _Variables.UUID },
            { "accessCode", accessCode },
            { "tablet", _Variables.IsTablet() ? "1" : "0" },
            { "syskey", "YOUR_SYSKEY" }
        };

        var users = await PostAndReturnList<JSAUser>(UserLoginUrl, parameters);

        if (users == null || users.Count == 0)
            return null;

        return users[0];
    }

    /// <summary>
    /// Returns the response body as text, after GetJsonString, or null on a failed status. The
    /// caller interprets its content.
    /// </summary>
    public async Task<string?> DeleteAccount(int jsauserid)
    {
        var parameters = new Dictionary<string, string>()
        {
            { "jsauserid", jsauserid.ToString() }
        };

        return await PostAndReturnString(DeleteAccountUrl, parameters);
    }

    /// <summary>
    /// The response is not read and its status is not checked, so the method completes the same way
    /// whether or not the server accepted the reset. Only a transport failure from PostAsync
    /// surfaces, as an exception.
    /// </summary>
    public async Task ResetPassword(string username)
    {
        var parameters = new Dictionary<string, string>()
        {
            { "username", username },
            { "syskey", "YOUR_SYSKEY" }
        };

        using var http = GetClientWithAuthorization();

        await http.PostAsync(ResetPasswordUrl, new FormUrlEncodedContent(parameters));
    }

    /// <summary>
    /// Checks with the server that this device UUID is still accepted for the stored login.
    /// Outcomes: 401 runs the unauthorized command and returns false; any other failed status
    /// throws; success returns true unless the body is blank or contains "Invalid".
    /// </summary>
    public async Task<bool> VerifyUUIDAsync()
    {
        var parameters = new Dictionary<string, string>()
        {
            { "username", _Variables.UsersLogin },
            { "uuid", _Variables.UUID },
            { "tablet", _Variables.IsTablet() ? "1" : "0" },
            { "syskey", "YOUR_SYSKEY" }
        };

        using var http = GetClientWithAuthorization();
        var httpResponse = await http.PostAsync(VerifyUUIDUrl, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);
            
            // Only a 401 (handled above) answers the check; any other failed status is the server's
            // error and throws, as an unreachable server does.
            if (httpResponse.StatusCode != System.Net.HttpStatusCode.Unauthorized) httpResponse.EnsureSuccessStatusCode();
            return false;
        }

        var result = await GetJsonString(httpResponse);
        // Contains is an ordinal, case-sensitive check. A body of "Invalid device" gives false,
        // "OK" gives true, and whitespace gives false.
        return (String.IsNullOrWhiteSpace(result) || result.Contains("Invalid")) ? false : true;
    }

    /// <summary>
    /// The registration is sent as a one-element JSON array in jsonObj. Returns null on a failed
    /// status or a blank body, and otherwise the parsed wrapper.
    /// </summary>
    public async Task<HttpResponse<RegistrationView>?> RegisterAsync(RegistrationView registration)
    {
        var parameters = new Dictionary<string, string>()
        {
            { "syskey", "YOUR_SYSKEY" },
            { "jsonObj", JsonConvert.SerializeObject(new[] { registration }) }
        };

        using var http = GetClientWithAuthorization();
        
        var httpResponse = await http.PostAsync(CreateJSAAccountUrl, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);
            
            return null;
        }

        var result = await GetJsonString(httpResponse);
        if (String.IsNullOrWhiteSpace(result))
            return null;

        return JsonConvert.DeserializeObject<HttpResponse<RegistrationView>>(result);
    }

    /// <summary>
    /// GetByteArrayAsync throws HttpRequestException on a non-success status and does not pass
    /// through the 401 handling. Callers see an exception rather than null.
    /// </summary>
    public async Task<Byte[]?> GetBytes(string url)
    {
        using var http = GetClientWithAuthorization();
        return await http.GetByteArrayAsync(url);
    }
    
    /// <summary>
    /// Topic id "0" with search text asks the topics endpoint for the list. GetTopic uses the same
    /// endpoint with a real id and empty search text.
    /// </summary>
    public async Task<List<Topic>?> GetTopics(string searchTerms, int type)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");
        parameters.Add("searchText", searchTerms);

        return await PostAndReturnList<Topic>(GetJSATopicsUrl, parameters);
    }
    
    /// <summary>
    /// Returns the first topic the endpoint sends back for this id, or null if the request fails or
    /// the list is empty.
    /// </summary>
    public async Task<Topic?> GetTopic(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("searchText", String.Empty);

        var topics = await PostAndReturnList<Topic>(GetJSATopicsUrl, parameters);

        if (topics == null || topics.Count == 0)
            return null;

        return topics[0];
    }

    public async Task<List<TopicTask>?> GetTasks(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<TopicTask>(GetJSATasksUrl, parameters);
    }

    /// <summary>
    /// A real topic id returns the PPE attached to that topic. The parameterless overload sends "0"
    /// to the same endpoint and parses the reply as the PPE catalogue type instead.
    /// </summary>
    public async Task<List<TopicPPE>?> GetPPE(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<TopicPPE>(GetJSAPPEUrl, parameters);
    }

    /// <summary>
    /// Same endpoint as the overload above, with topic id "0", parsed as PPE rather than TopicPPE.
    /// </summary>
    public async Task<List<PPE>?> GetPPE()
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");

        return await PostAndReturnList<PPE>(GetJSAPPEUrl, parameters);
    }

    /// <summary>
    /// The same pairing as PPE: a real topic id gives TopicTraining rows, and the overload below
    /// sends "0" for the Training list.
    /// </summary>
    public async Task<List<TopicTraining>?> GetTrainings(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<TopicTraining>(GetJSATrainingUrl, parameters);
    }    

    public async Task<List<Training>?> GetTrainings()
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");

        return await PostAndReturnList<Training>(GetJSATrainingUrl, parameters);
    }    

    /// <summary>
    /// Uses the GetJSAChemical endpoint (singular). The search overload further down uses
    /// GetJSAChemicals.
    /// </summary>
    public async Task<List<TopicChemical>?> GetChemicals(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<TopicChemical>(GetJSAChemicalUrl, parameters);
    }

    /// <summary>
    /// Returns the photo rows for one topic, or null on a failed status.
    /// </summary>
    public async Task<List<Photo>?> GetPhotos(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<Photo>(GetJSAPhotosUrl, parameters);
    }
    
    /// <summary>
    /// Creates a topic, either fresh or copied from a bank topic, and returns the id the server
    /// answers with. The field set here omits uuid, unlike CreateServiceParameters. A blank,
    /// non-numeric or failed reply gives 0; for example a body of "57" returns 57 and "Error"
    /// returns 0.
    /// </summary>
    public async Task<int> Save(Topic topic, int bankTopicId = 0)
    {
        // The cast converts the topic into the message shape that gets serialised into jsonObj.
        var topicMessage = (SaveTopicMessage)topic;
        var parameters = new Dictionary<string, string>()
        {
            { "syskey", "YOUR_SYSKEY" },
            { "accountId", _Variables.AccountID.ToString() },
            { "jsaUserId", _Variables.JSAUserId.ToString() },
        };
        // TopicId must be set before the serialisation below, so the bank topic's id, not the
        // topic's own, ends up inside jsonObj whenever bankTopicId is non-zero.
        if (bankTopicId != 0)
        {
            topicMessage.TopicId = bankTopicId.ToString();
        }
        else
        {
            topicMessage.TopicId = topic.TopicId.ToString();
        }
        parameters.Add("jsonObj", JsonConvert.SerializeObject(new[] { topicMessage }));

        string? result = string.Empty;

        // The same non-zero test picks the endpoint: a bank id goes to CreateJSATopicFromBank, and
        // 0 goes to CreateJSATopic.
        if(bankTopicId != 0)
            result = await PostAndReturnString(CreateJSATopicFromBankUrl, parameters);
        else 
            result = await PostAndReturnString(CreateJSATopicUrl, parameters);

        if (!String.IsNullOrWhiteSpace(result))
        {
            if (Int32.TryParse(result, out int topicId))
                return topicId;
        }

        return 0;
    }

    /// <summary>
    /// Asks the server to build a report preview and returns its reply as a URL string.
    /// </summary>
    public async Task<string?> GetPreviewUrl(int topicId, string topicName)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("userId", _Variables.JSAUserId.ToString());
        parameters.Add("topicId", topicId.ToString());
        parameters.Add("topicName", topicName);

        var result = await PostAndReturnString(PreviewJSAReportUrl, parameters);

        // Removes every double quote and trims surrounding whitespace. For example
        // "\"reports/a.pdf\"\r\n" becomes reports/a.pdf. Returns null on a failed request.
        return result?.Replace("\"", "").Trim();
    }

    public string GetPhotoUrl(string filePath)
    {
        // Unlike GetPhotoBytes, this always prefixes ApiHost and joins with a double slash,
        // whatever filePath already holds.
        return $@"{ApiHost}//" + filePath;
    }

    /// <summary>
    /// Success means only a 2xx status; the body is not read. The CC addresses go through as the
    /// single comma-delimited string given.
    /// </summary>
    public Task<bool> Email(int topicId, string topicName, string email, string commaDelimitedCCEmails, string format)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("userId", _Variables.JSAUserId.ToString());
        parameters.Add("topicId", topicId.ToString());
        parameters.Add("topicName", topicName);
        parameters.Add("email", email);
        parameters.Add("ccs", commaDelimitedCCEmails);
        parameters.Add("format", format);

        return PostAndReturnSuccess(EmailJSAReportNewUrl, parameters);
    }

    /// <summary>
    /// Success means only a 2xx status for the approval request.
    /// </summary>
    public Task<bool> RequestApproval(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return PostAndReturnSuccess(RequestApprovalUrl, parameters);
    }

    /// <summary>
    /// Sends the signed-in user's id. GetAllUserGroups posts to the same endpoint with jsaUserId
    /// replaced by "0".
    /// </summary>
    public Task<List<UserGroup>?> GetUserGroups()
    {
        var parameters = CreateServiceParameters();

        return PostAndReturnList<UserGroup>(GetJSAUsersGroupsUrl, parameters);
    }

    /// <summary>
    /// A null or empty group array is sent as an empty string. Otherwise ids are comma-joined, for
    /// example {3, 7} becomes "3,7".
    /// </summary>
    public async Task<List<JSAUser>?> GetUsers(int topicId, int[] groupIds)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("jsaUsersGroupIDList", groupIds == null || groupIds.Length == 0 ? String.Empty : String.Join(",", groupIds));

        var result = await PostAndReturnList<JSAUser>(GetJSAUsersForGroupsUrl, parameters);

        return result;
    }

    /// <summary>
    /// Same group-list rule as GetUsers, plus searchText, posted to the search endpoint.
    /// </summary>
    public async Task<List<JSAUser>?> GetUsersBySearch(int topicId, int[] groupIds, string? searchTerms)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("jsaUsersGroupIDList", groupIds == null || groupIds.Length == 0 ? String.Empty : String.Join(",", groupIds));
        parameters.Add("searchText", searchTerms);

        return await PostAndReturnList<JSAUser>(GetJSAUsersForGroupsBySearchUrl, parameters);
    }

    /// <summary>
    /// Records attendance for a topic. Each user becomes "UserId~Selected" in a comma-joined users
    /// field.
    /// </summary>
    public async Task<bool> Save(List<JSAUser> topicUsers, int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("users", CreateAttendanceList(topicUsers));

        return await PostAndReturnSuccess(UpdateJSATopicUsersUrl, parameters);
    }

    public async Task<bool> DeletePhoto(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnSuccess(DeletePhotoUrl, parameters);
    }

    /// <summary>
    /// Uploads a topic photo as multipart form data with signature "0".
    /// </summary>
    public async Task<bool> UploadPhoto(int topicId, byte[] photo)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("signature", "0");
        parameters.Add("topicId", topicId.ToString());
        // The indexer is needed because CreateServiceParameters already holds jsaUserId; Add would
        // throw ArgumentException on the duplicate key. The value is forced to "0" for photos.
        parameters["jsaUserId"] = "0";

        return await UploadFile(SignatureAndPhotoFileUploadUrl, photo, parameters, "img", "filename.jpg");
    }

    public async Task<List<JSAUser>?> GetTopicUsers(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return await PostAndReturnList<JSAUser>(GetJSATopicUsersUrl, parameters);
    }

    /// <summary>
    /// Same upload endpoint as UploadPhoto, but with signature "1", the signer's id in jsaUserId,
    /// and a .png file name.
    /// </summary>
    public async Task<bool> SaveSignature(int topicId, string userId, byte[] signature)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("signature", "1");
        parameters.Add("topicId", topicId.ToString());
        parameters["jsaUserId"] = userId;

        return await UploadFile(SignatureAndPhotoFileUploadUrl, signature, parameters, "img", "filename.png");
    }

    /// <summary>
    /// jsaUserId is replaced with the signer's id, so the request names that user rather than the
    /// signed-in one.
    /// </summary>
    public async Task<bool> DeleteSignature(int topicId, string userId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters["jsaUserId"] = userId;

        return await PostAndReturnSuccess(DeleteJSATopicUsersSignatureUrl, parameters);
    }

    /// <summary>
    /// Adds or edits a topic's PPE row. Success means only a 2xx status.
    /// </summary>
    public async Task<bool> Save(int topicId, TopicPPE ppe)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("reqPPEId", ppe.ReqPPEId.ToString());    // required
        parameters.Add("topicReqPPEId", ppe.TopicReqPPEId.ToString());  // 0 if new, not 0 if edit
        parameters.Add("notes", ppe.Notes);  

        return await PostAndReturnSuccess(UpdateJSAPPEUrl, parameters);
    }

    /// <summary>
    /// Identifies the row to remove by its topic-PPE id only.
    /// </summary>
    public async Task<bool> Delete(int topicId, TopicPPE ppe)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("topicReqPPEId", ppe.TopicReqPPEId.ToString());

        return await PostAndReturnSuccess(DeleteJSAPPEUrl, parameters);
    }

    /// <summary>
    /// Same add-or-edit pattern as PPE, for training rows.
    /// </summary>
    public async Task<bool> Save(int topicId, TopicTraining training)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("reqTrainingId", training.ReqTrainingId.ToString());    // required
        parameters.Add("topicReqTrainingId", training.TopicReqTrainingId.ToString());  // 0 if new, not 0 if edit
        parameters.Add("notes", training.Notes);          

        return await PostAndReturnSuccess(UpdateJSATrainingUrl, parameters);
    }

    public async Task<bool> Delete(int topicId, TopicTraining training)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("topicReqTrainingId", training.TopicReqTrainingId.ToString());

        return await PostAndReturnSuccess(DeleteJSATrainingUrl, parameters);
    }

    /// <summary>
    /// Returns chemicals matching the filter text, from the plural endpoint.
    /// </summary>
    public Task<List<Chemical>?> GetChemicals(int topicId, string searchTerm)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("filter", searchTerm);

        return PostAndReturnList<Chemical>(GetJSAChemicalsUrl, parameters);
    }

    /// <summary>
    /// Only the chemical id is sent; the server attaches it to the topic.
    /// </summary>
    public async Task<bool> Save(int topicId, TopicChemical chemical)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("chemicalId", chemical.ChemicalId.ToString());

        return await PostAndReturnSuccess(UpdateJSAChemicalUrl, parameters);
    }

    /// <summary>
    /// Removal is keyed by the topic-chemical link id, not the chemical id.
    /// </summary>
    public async Task<bool> Delete(int topicId, TopicChemical chemical)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("topicChemicalId", chemical.TopicChemicalId.ToString());

        return await PostAndReturnSuccess(DeleteJSAChemicalUrl, parameters);
    }

    /// <summary>
    /// Uploads a new task photo and returns the new picture id parsed from the body. A failed
    /// upload makes UploadAndReturnResult return null, TryParse fails, and the result is 0.
    /// </summary>
    public async Task<int> Save(int topicId, int taskId, string description, byte[] photo)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("userId", _Variables.JSAUserId.ToString());
        parameters.Add("topicId", topicId.ToString());
        parameters.Add("taskId", taskId.ToString());
        parameters.Add("topicPictureId", "0"); // unused in ADD but Required param
        parameters.Add("desc", description);

        var result = await UploadAndReturnResult(FileUploadUrl, photo, parameters, "img", "filename.jpg");

        if (Int32.TryParse(result, out int id))
            return id;

        return 0;
    }

    /// <summary>
    /// Re-posts to the same FileUpload endpoint, but with the photo's existing PictureId, so the
    /// server can tell an edit from an add. Success means only the status.
    /// </summary>
    public async Task<bool> Save(int topicId, Photo photo, byte[] photoBytes)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("userId", _Variables.JSAUserId.ToString());
        parameters.Add("topicId", topicId.ToString());
        parameters.Add("taskId", photo.TaskId.ToString());
        parameters.Add("topicPictureId", photo.PictureId.ToString());
        parameters.Add("desc", photo.Description);

        return await UploadFile(FileUploadUrl, photoBytes, parameters, "img", "filename.jpg");
    }

    /// <summary>
    /// Deletes by picture id and user id.
    /// </summary>
    public async Task<bool> Delete(int topicId, Photo photo)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("userId", _Variables.JSAUserId.ToString());
        parameters.Add("topicPictureId", photo.PictureId.ToString());

        return await PostAndReturnSuccess(DeleteJSAPhotoUrl, parameters);
    }

    /// <summary>
    /// Returns the server's reply parsed as an int; a failed status yields default(int), which is
    /// 0.
    /// </summary>
    public async Task<int> Save(int topicId, TopicTask task)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskId", task.TaskId.ToString()); // 0 if new, not 0 if edit
        parameters.Add("taskName", task.Name);
        parameters.Add("taskNumber", task.Number.ToString());

        return await PostAndReturnItem<int>(UpdateJSATaskUrl, parameters);
    }

    /// <summary>
    /// Success means only a 2xx status.
    /// </summary>
    public Task<bool> Delete(int topicId, TopicTask task)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskId", task.TaskId.ToString());

        return PostAndReturnSuccess(DeleteJSATaskUrl, parameters);
    }

    /// <summary>
    /// Sets one task's position number within the topic.
    /// </summary>
    public Task<bool> UpdateTaskNumber(int topicId, int taskId, int newNumber)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskId", taskId.ToString());
        parameters.Add("taskNumber", newNumber.ToString());

        return PostAndReturnSuccess(UpdateJSATaskNumberUrl, parameters);
    }

    /// <summary>
    /// Hazards for one task of one topic. GetHazards sends "0" for both ids to the same endpoint
    /// and parses the reply as the Hazard catalogue type.
    /// </summary>
    public Task<List<TaskHazard>?> GetTaskHazards(int topicId, int taskId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("jsaTaskId", taskId.ToString());

        return PostAndReturnList<TaskHazard>(GetJSATaskHazardsUrl, parameters);
    }

    public Task<List<Hazard>?> GetHazards()
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");
        parameters.Add("jsaTaskId", "0");

        return PostAndReturnList<Hazard>(GetJSATaskHazardsUrl, parameters);
    }
    
    /// <summary>
    /// Adds or edits a task hazard. hazardId is already a string on the model and is passed as is.
    /// The returned int comes from the parsed reply, or 0 on a failed status.
    /// </summary>
    public Task<int> Save(int topicId, TaskHazard hazard)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskId", hazard.TaskId.ToString()); // required
        parameters.Add("taskHazardId", hazard.TaskHazardId.ToString()); // 0 if new, not 0 if edit
        parameters.Add("hazardId", hazard.HazardId); // required
        parameters.Add("notes", hazard.Notes); // not required
        parameters.Add("riskLevel", hazard.RiskLevel.ToString()); // not required

        return PostAndReturnItem<int>(UpdateJSATaskHazardUrl, parameters);
    }

    /// <summary>
    /// Adds a hazard name to the catalogue. The reply is compared exactly to "Success" after CR-LF
    /// pairs and quotes are removed.
    /// </summary>
    public async Task<int> SaveNewHazard(string hazard)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("hazardName", hazard);

        // For example "\"Success\"\r\n" becomes Success, so the method returns 1. Any other text,
        // or null on failure, returns 0.
        var result = (await PostAndReturnString(AddJSATaskHazardUrl, parameters))?.Replace("\r\n", "").Replace("\"", "");

        if(result == "Success")
            return 1;

        return 0;
    }

    /// <summary>
    /// Removal is keyed by the task-hazard link id.
    /// </summary>
    public Task<bool> Delete(int topicId, TaskHazard hazard)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskHazardId", hazard.TaskHazardId.ToString());

        return PostAndReturnSuccess(DeleteJSATaskHazardUrl, parameters);
    }
    
    /// <summary>
    /// All four ids are sent. GetControls posts "0" for each to the same endpoint and parses the
    /// reply as the Control catalogue type.
    /// </summary>
    public Task<List<TaskHazardControl>?> GetTaskHazardControls(int topicId, int taskId, int hazardId, int taskHazardId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("jsaTaskId", taskId.ToString());
        parameters.Add("jsaTaskHazardId", taskHazardId.ToString());
        parameters.Add("jsaHazardId", hazardId.ToString());

        return PostAndReturnList<TaskHazardControl>(GetJSATaskHazardControlsUrl, parameters);
    }

    public Task<List<Control>?> GetControls()
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");
        parameters.Add("jsaTaskId", "0");
        parameters.Add("jsaTaskHazardId", "0");
        parameters.Add("jsaHazardId", "0");

        return PostAndReturnList<Control>(GetJSATaskHazardControlsUrl, parameters);
    }

    /// <summary>
    /// Adds or edits a control under a task hazard. Success means only the status; no id is
    /// returned.
    /// </summary>
    public Task<bool> Save(int topicId, TaskHazardControl control)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskId", control.TaskId.ToString()); // required
        parameters.Add("taskHazardId", control.TaskHazardId.ToString()); // required
        parameters.Add("taskHazardControlId", control.TaskHazardControlId.ToString()); // new or edit
        parameters.Add("controlId", control.ControlId.ToString()); // required
        parameters.Add("notes", control.Notes); // not required

        return PostAndReturnSuccess(UpdateJSATaskHazardControlUrl, parameters);
    }

    /// <summary>
    /// The argument named hazard carries the new control's name and is sent as controlName. The
    /// same "Success" matching as SaveNewHazard gives 1 or 0.
    /// </summary>
    public async Task<int> SaveNewControl(string hazard)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("controlName", hazard);

        var result = (await PostAndReturnString(AddJSATaskHazardControlUrl, parameters))?.Replace("\r\n", "").Replace("\"", "");

        if (result == "Success")
            return 1;

        return 0;
    }

    /// <summary>
    /// Removal is keyed by the task-hazard-control link id.
    /// </summary>
    public Task<bool> Delete(int topicId, TaskHazardControl control)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("taskHazardControlId", control.TaskHazardControlId.ToString());

        return PostAndReturnSuccess(DeleteJSATaskHazardControlUrl, parameters);
    }

    public Task<List<BankGroup>?> GetBankGroups()
    {
        var parameters = CreateServiceParameters();

        return PostAndReturnList<BankGroup>(GetJSABankGroupsUrl, parameters);
    }
    /// <summary>
    /// Lists bank topics in one group, with jsaType fixed at "2" and the group id passed as the
    /// caller's string.
    /// </summary>
    public Task<List<Topic>?> GetBanks(string searchTerms, string groupId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", "0");
        parameters.Add("searchText", searchTerms);
        parameters.Add("jsaType", "2");
        parameters.Add("jsaBankGroupId", groupId);
         
        return PostAndReturnList<Topic>(GetJSABankTopicsByGroupUrl, parameters);
    }   

    public Task<bool> Delete(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return PostAndReturnSuccess(DeleteJSATopicUrl, parameters);
    }

    /// <summary>
    /// Success means only the status; the clone's new id is not returned.
    /// </summary>
    public Task<bool> Clone(int topicId)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());

        return PostAndReturnSuccess(CloneJSATopicUrl, parameters);
    }

    /// <summary>
    /// Searches users with authorFlag fixed at "N".
    /// </summary>
    public Task<List<JSAUser>?> GetUsers(string searchTerms)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("authorFlag", "N"); ;
        parameters.Add("searchText", searchTerms);

        return PostAndReturnList<JSAUser>(GetJSAUsersUrl, parameters);
    }

    /// <summary>
    /// jsaUserId is overwritten with the edited user's id, so the update targets that user rather
    /// than the one signed in. Group membership is sent as the model's UserGroups value.
    /// </summary>
    public Task<bool> Save(JSAUser user)
    {
        var parameters = CreateServiceParameters();
        parameters["jsaUserId"] = user.UserId;
        parameters.Add("firstName", user.FirstName);
        parameters.Add("lastName", user.LastName);
        parameters.Add("jsaUsersGroupIDList", user.UserGroups);
        
        return PostAndReturnSuccess(UpdateJSAUserUrl, parameters);
    }

    /// <summary>
    /// Returns the raw reply text, or null on a failed status, for the caller to interpret.
    /// </summary>
    public Task<string?> Delete(JSAUser user)
    {
        var parameters = CreateServiceParameters();
        parameters["jsaUserId"] = user.UserId;

        return PostAndReturnString(DeleteJSAUserUrl, parameters);
    }

    public Task<List<UserGroup>?> GetAllUserGroups()
    {
        var parameters = CreateServiceParameters();
        parameters["jsaUserId"] = "0";

        return PostAndReturnList<UserGroup>(GetJSAUsersGroupsUrl, parameters);
    }

    #region Not Implemented

    /// <summary>
    /// This and the other list overloads in this region return false without contacting the server.
    /// </summary>
    public Task<bool> Save(List<Hazard> hazards)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<Control> controls)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<PPE> ppe)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<Training> trainings)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<Chemical> chemicals)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<UserGroup> userGroups)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<JSAUser> users)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(List<UserGroupCrossReference> crossReferences)
    {
        return Task.FromResult(false);
    }

	public Task<bool> DeleteAllJSAs()
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, List<TopicTask> tasks)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, int taskId, List<TaskHazard> hazards)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, int taskId, int taskHazardId, List<TaskHazardControl> controls)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, List<TopicTraining> trainings)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, List<TopicPPE> ppes)
    {
        return Task.FromResult(false);
    }

    public Task<bool> Save(int topicId, List<TopicChemical> chemicals)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// This overload does post. The users field is built from each TopicUser's Delete flag, as in
    /// CreateAttendanceList below.
    /// </summary>
    public Task<bool> Save(int topicId, List<TopicUser> users)
    {
        var parameters = CreateServiceParameters();
        parameters.Add("jsaTopicId", topicId.ToString());
        parameters.Add("users", CreateAttendanceList(users));

        return PostAndReturnSuccess(UpdateJSATopicUsersUrl, parameters);
    }

    public Task<bool> Save(int topicId, List<Photo> photos)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Paths that do not start with "http" (which also covers "https") get ApiHost and a single
    /// slash prefixed. For example "uploads/a.jpg" becomes ApiHost + "/uploads/a.jpg". A null
    /// filePath throws at StartsWith.
    /// </summary>
    public Task<byte[]?> GetPhotoBytes(string filePath)
    {
        if(!filePath.StartsWith("http"))
        {
            filePath = $@"{ApiHost}/" + filePath;
        }
        
        return GetBytes(filePath);
    }

    public Task<bool> UpdateTopicId(int oldId, int newId)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// The ForSync getters in this region return a completed task holding null, with no request.
    /// </summary>
    public Task<List<TopicTask>?> GetTasksForSync(int topicId)
    {
        return Task.FromResult<List<TopicTask>?>(null);
    }

    public Task<List<TopicPPE>?> GetPPEForSync(int topicId)
    {
        return Task.FromResult<List<TopicPPE>?>(null);
    }

    public Task<List<TopicTraining>?> GetTrainingsForSync(int topicId)
    {
        return Task.FromResult<List<TopicTraining>?>(null);
    }

    public Task<List<TopicChemical>?> GetChemicalsForSync(int topicId)
    {
        return Task.FromResult<List<TopicChemical>?>(null);
    }

    public Task<List<Photo>?> GetPhotosForSync(int topicId)
    {
        return Task.FromResult<List<Photo>?>(null);
    }

    public Task<List<TopicUser>?> GetUsersForSync(int topicId)
    {
        return Task.FromResult<List<TopicUser>?>(null);
    }

    public Task<List<TaskHazard>?> GetTaskHazardsForSync(int topicId, int taskId)
    {
        return Task.FromResult<List<TaskHazard>?>(null);
    }

    public Task<List<TaskHazardControl>?> GetTaskHazardControlsForSync(int topicId, int taskId, int taskHazardId)
    {
        return Task.FromResult<List<TaskHazardControl>?>(null);
    }
    
    public Task<List<Topic>?> GetTopicsForSync()
    {
        return Task.FromResult<List<Topic>?>(null);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Unlike the private helpers, this catches every exception from sending or reading. The caller
    /// gets null for a failed status, a thrown error, or (after a 401) a handled unauthorized
    /// response, and the body string otherwise.
    /// </summary>
    public async Task<string?> PostWebServiceAsync(string uri, Dictionary<string, string> parameters)
    {
        string? contentdata = null;

        using var http = GetClientWithAuthorization();

        try
        {
            var httpResponse = await http.PostAsync(uri, new FormUrlEncodedContent(parameters));

            if (!httpResponse.IsSuccessStatusCode)
            {
                TryHandleUnauthorizedResponse(httpResponse);
                
                return null;
            }

            contentdata = await GetJsonString(httpResponse);
        }
        catch (Exception)
        {
            // swallow
        }

        return contentdata;
    }

    /// <summary>
    /// A new dictionary on every call, so callers can Add their own fields freely. It already holds
    /// these four keys, which is why callers replace jsaUserId with the indexer rather than Add.
    /// </summary>
    public Dictionary<string, string> CreateServiceParameters()
    {
        return new Dictionary<string, string>()
        {
            { "accountId", _Variables.AccountID.ToString() },
            { "syskey", "YOUR_SYSKEY" },
            { "jsaUserId", _Variables.JSAUserId.ToString() },
            { "uuid", _Variables.UUID }
        };
    }

    /// <summary>
    /// Every body read in this class passes through RemoveXmlElements before it is parsed or
    /// returned.
    /// </summary>
    private async Task<string> GetJsonString(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();

        return raw.RemoveXmlElements();
    }

    /// <summary>
    /// A list is just a PostAndReturnItem of List&lt;T&gt;, so failure yields null.
    /// </summary>
    private async Task<List<T>?> PostAndReturnList<T>(string url, Dictionary<string, string> parameters)
    {
        return await PostAndReturnItem<List<T>>(url, parameters);
    }

    /// <summary>
    /// On a failed status this returns default(T): null for lists, 0 for int. Json.NET parse errors
    /// are not caught and propagate to the caller.
    /// </summary>
    private async Task<T?> PostAndReturnItem<T>(string url, Dictionary<string, string> parameters)
    {
        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(url, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return default;
        }

        return JsonConvert.DeserializeObject<T>(await GetJsonString(httpResponse));
    }
    
    /// <summary>
    /// Returns the body after GetJsonString, or null on a failed status.
    /// </summary>
    private async Task<string?> PostAndReturnString(string url, Dictionary<string, string> parameters)
    {
        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(url, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return null;
        }

        return await GetJsonString(httpResponse);
    }

    /// <summary>
    /// Reports only whether the status was 2xx; the body is never read, so a 200 carrying an error
    /// text still counts as success.
    /// </summary>
    private async Task<bool> PostAndReturnSuccess(string url, Dictionary<string, string> parameters)
    {
        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(url, new FormUrlEncodedContent(parameters));

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return false;
        }

        return true;
    }

    private string CreateAttendanceList(List<JSAUser> topicUsers)
    {
        // Each user becomes "UserId~Selected" using the values' default string forms, joined with
        // commas. An empty list yields an empty string.
        var result = topicUsers.Select(x => $"{x.UserId}~{x.Selected}").ToArray();

        return String.Join(",", result);
    }

    private string CreateAttendanceList(List<TopicUser> topicUsers)
    {
        // Delete == 1 maps to "0" and anything else to "1". For example users 5 (Delete 0) and 9
        // (Delete 1) give "5~1,9~0".
        var result = topicUsers.Select(x => $"{x.UserId}~{(x.Delete == 1 ? "0" : "1")}").ToArray();

        return String.Join(",", result);
    }

    /// <summary>
    /// Builds a multipart body with one text part per parameter, named by its key, followed by the
    /// file part. The result reflects only the HTTP status.
    /// </summary>
    private async Task<bool> UploadFile(string uploadUrl, byte[] bytes, Dictionary<string, string> parameters, string fileInputName = "img", string fileName = "filename.jpg")
    {
        var multiContent = new MultipartFormDataContent();

        // add the parameters
        foreach (var spec in parameters)
        {
            // Null values are sent as empty text parts so every key still appears in the form.
            multiContent.Add(new StringContent(spec.Value ?? String.Empty), spec.Key);
        }
        // The byte array is wrapped in a MemoryStream and sent under the given field and file
        // names, by default "img" and "filename.jpg".
        multiContent.Add(new StreamContent(new MemoryStream(bytes)), fileInputName, fileName);

        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(uploadUrl, multiContent);

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Same multipart construction as UploadFile, but returns the body after GetJsonString. On a
    /// failed status it returns null despite the non-nullable signature, so callers such as the
    /// photo Save must tolerate null.
    /// </summary>
    private async Task<string> UploadAndReturnResult(string uploadUrl, byte[] bytes, Dictionary<string, string> parameters, string fileInputName = "img", string fileName = "filename.jpg")
    {
        var multiContent = new MultipartFormDataContent();

        // add the parameters
        foreach (var spec in parameters)
        {
            multiContent.Add(new StringContent(spec.Value ?? String.Empty), spec.Key);
        }
        multiContent.Add(new StreamContent(new MemoryStream(bytes)), fileInputName, fileName);

        using var http = GetClientWithAuthorization();

        var httpResponse = await http.PostAsync(uploadUrl, multiContent);

        if (!httpResponse.IsSuccessStatusCode)
        {
            TryHandleUnauthorizedResponse(httpResponse);

            return null!;
        }

        return await GetJsonString(httpResponse);
    }

    #endregion
    /// <summary>
    /// Creates a new client per request; each caller disposes it with using. The bearer header is
    /// added only when a session token is present, so calls made before login go out without
    /// Authorization.
    /// </summary>
    private HttpClient GetClientWithAuthorization()
    {
        var client = new HttpClient();
        if (!string.IsNullOrEmpty(_Variables.SessionToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _Variables.SessionToken);
        }
        
        return client;
    }

    /// <summary>
    /// Behaves like GetBytes but with a non-nullable result type. It also throws on non-success
    /// statuses and skips the 401 handling.
    /// </summary>
    public async Task<byte[]> GetByteArrayAsync(string uri)
    {
        using var http = GetClientWithAuthorization();
        return await http.GetByteArrayAsync(uri);
    }

    /// <summary>
    /// Acts only on 401 and only when a command was supplied. The reason phrase, which may be null,
    /// is the command parameter. Other statuses are left to the calling method.
    /// </summary>
    private void TryHandleUnauthorizedResponse(HttpResponseMessage httpResponse)
    {
        if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized && _unauthorizedCommand != null)
        {
            _unauthorizedCommand.Execute(httpResponse.ReasonPhrase);
        }
    }
}
