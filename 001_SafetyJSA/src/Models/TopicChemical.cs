/*
 * A chemical attached to a topic, stored in the topicChemical table and exchanged as JSON.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models;

[Table("topicChemical")]
public class TopicChemical
{
    /// <summary>
    /// Not in JSON, so the owning topic id must be set locally; the index allows many chemicals per
    /// topic.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name = "topicChemicalTopicIdIdx", Unique = false)]
    public int TopicId { get; set; }

    [JsonProperty("chemicalId")]
    [Column("chemicalId")]
    public string ChemicalId { get; set; }

    [JsonProperty("name")]
    [Column("name")]
    public string Name { get; set; }

    [JsonProperty("hazard")]
    [Column("hazard")]
    public string Hazard { get; set; }

    /// <summary>
    /// The JSON value passes through StringToIntJsonConverter. It is also the table key.
    /// </summary>
    [JsonProperty("topicChemicalId")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("topicChemicalId")]
    [PrimaryKey]
    public int TopicChemicalId { get; set; }

    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }
}
