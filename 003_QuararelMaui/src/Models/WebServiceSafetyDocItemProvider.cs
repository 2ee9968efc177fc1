namespace Quararel.Maui.Models;

/// <summary>
/// Fetches the active safety documents by posting the given parameters (account, product, key) as
/// form fields to SafetyDocs.asmx/GetActiveSafetyDocs.
/// </summary>
public class WebServiceSafetyDocItemProvider
{
    readonly string _Url;
    readonly Dictionary<string, string> _Parameters;

    public WebServiceSafetyDocItemProvider(string url, Dictionary<string, string> parameters)
    {
        _Url = url;
        _Parameters = parameters;
    }

    public Task<List<SafetyDocItem>> GetAll() => WebServiceList.Post<SafetyDocItem>(_Url, _Parameters);
}
