/*
 * A required training item linked to a topic, stored in topicTraining and exchanged as JSON. It
 * mirrors TopicPPE: ReqTrainingId names the training and TopicReqTrainingId the link row.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models;

[Table("topicTraining")]
public class TopicTraining 
{
    /// <summary>
    /// Set locally rather than from JSON; many training rows may share a topic.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name = "topicTrainingTopicIdIdx", Unique = false)]
    public int TopicId { get; set; }

    [JsonProperty("reqTrainingId")]
    [Column("reqTrainingId")]
    public int ReqTrainingId { get; set; }

    [JsonProperty("topicReqTrainingId")]
    [Column("topicReqTrainingId")]
    [PrimaryKey]
    public int TopicReqTrainingId { get; set; }

    [JsonProperty("desc")]
    [Column("desc")]
    public string Description { get; set; }

    [JsonProperty("notes")]
    [Column("notes")]
    public string Notes { get; set; }

    [JsonProperty("sort")]
    [Column("sort")]
    public int Sort { get; set; }

    /// <summary>
    /// The del column is stored but not sent in JSON.
    /// </summary>
    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }

    /// <summary>
    /// Selection state held only in memory; assigning it notifies no one.
    /// </summary>
    [JsonIgnore]
    [Ignore]
    public bool IsSelected { get; set; }
}
