/*
 * Holds the access, refresh and id tokens of an OAuth token response, mapped from their snake_case
 * JSON names.
 */
using Newtonsoft.Json;

namespace SafetyJSA.Models;

public class MicrosoftAuthResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("id_token")]
    public string IdToken { get; set; }
}
