/*
 * A flat, all-string JSON payload describing one topic and its section list, built from a Topic by
 * Topic's explicit conversion operator.
 */
using Newtonsoft.Json;

namespace SafetyJSA.Models;

public class SaveTopicMessage
{
    [JsonProperty("tid")]
    public string TopicId { get;set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("number")]
    public string Number { get; set; }

    [JsonProperty("loc")]
    public string Location { get; set; }

    [JsonProperty("div")]
    public string Division { get; set; }

    [JsonProperty("proj")]
    public string Project { get; set; }

    [JsonProperty("rl")]
    public string ReportLayout { get; set; }

    [JsonProperty("hl")]
    public string HeaderLayout { get; set; }

    [JsonProperty("tl")]
    public string TaskLayout { get; set; }

    [JsonProperty("fl")]
    public string FooterLayout { get; set; }

    /// <summary>
    /// A comma-separated list of section ids, for example "4,7".
    /// </summary>
    [JsonProperty("s")]
    public string Sections { get; set; }

    /// <summary>
    /// A comma-separated list of page-break flags in the same order as Sections, so the n-th entry
    /// belongs to the n-th section id.
    /// </summary>
    [JsonProperty("fpb")]
    public string ForcePageBreaks { get; set; }
}
