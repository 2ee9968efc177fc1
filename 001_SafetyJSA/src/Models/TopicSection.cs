/*
 * One section entry of a topic, stored in topicSections and exchanged as JSON. A topic's list of
 * these feeds SaveTopicMessage.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models;

[Table("topicSections")]
public class TopicSection
{
    /// <summary>
    /// Filled locally; a topic can own many section rows.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name = "topicSectionsTopicIdIdx", Unique = false)]
    public int TopicId { get; set; }

    [JsonProperty("sectionId")]
    [Column("sectionId")]
    public int SectionId { get; set; }

    [JsonProperty("forcePageBreak")]
    [Column("forcePageBreak")]
    public string ForcePageBreak { get; set; }
}
