using System.Text.Json;
using System.Text.Json.Serialization;
using Quararel.Maui.Extensions;

namespace Quararel.Maui.Models;

/// <summary>
/// Posts form parameters to an ASMX web method and reads the JSON array it answers inside its
/// XML string envelope.
/// </summary>
static class WebServiceList
{
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// A failed status or an empty or null reply gives an empty list; a reply that is not a JSON
    /// array of T throws.
    /// </summary>
    public static async Task<List<T>> Post<T>(string url, Dictionary<string, string> parameters)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsync(url, new FormUrlEncodedContent(parameters));

        if (!response.IsSuccessStatusCode)
            return new List<T>();

        var json = (await response.Content.ReadAsStringAsync()).RemoveXmlElements().Trim();

        if (json.Length == 0)
            return new List<T>();

        return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
    }
}
