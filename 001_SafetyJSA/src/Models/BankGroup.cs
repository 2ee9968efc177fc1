/*
 * Maps a group's id and name from the short JSON keys g and gn.
 */
using Newtonsoft.Json;

namespace SafetyJSA.Models;

public class BankGroup
{
    [JsonProperty("g")]
    public string GroupId { get; set; }

    [JsonProperty("gn")]
    public string Name { get; set; }
}
