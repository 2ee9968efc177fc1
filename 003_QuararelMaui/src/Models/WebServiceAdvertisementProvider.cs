namespace Quararel.Maui.Models;

/// <summary>
/// Fetches the advertisements by posting the given parameters as form fields to the GetAds URL.
/// </summary>
public class WebServiceAdvertisementProvider : IAdvertisementProvider
{
    readonly string _Url;
    readonly Dictionary<string, string> _Parameters;

    public WebServiceAdvertisementProvider(string url, Dictionary<string, string> parameters)
    {
        _Url = url;
        _Parameters = parameters;
    }

    public Task<List<AdvertisementItem>> GetAll() => WebServiceList.Post<AdvertisementItem>(_Url, _Parameters);
}
