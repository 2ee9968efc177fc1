/*
 * A training definition from the training table, also exchanged as JSON.
 */
using Newtonsoft.Json;
using SafetyJSA.ViewModels;
using SQLite;

namespace SafetyJSA.Models;

[Table("training")]
public class Training
{
    /// <summary>
    /// The key is a string here, while TopicTraining.ReqTrainingId is an int.
    /// </summary>
    [JsonProperty("reqTrainingId")]
    [Column("reqTrainingId")]
    [PrimaryKey]
    public string ReqTrainingId { get; set; }

    /// <summary>
    /// TopicReqTrainingId and notes come only from JSON and are not stored.
    /// </summary>
    [JsonProperty("topicReqTrainingId")]
    [Ignore]
    public string TopicReqTrainingId { get; set; }

    [JsonProperty("desc")]
    [Column("desc")]
    public string Description { get; set; }

    [JsonProperty("notes")]
    [Ignore]
    public string notes { get; set; }

    [JsonProperty("sort")]
    [Column("sort")]
    public int Sort { get; set; }
}
