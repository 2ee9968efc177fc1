/*
 * A task of a topic. The topicTasks table keeps only taskId, topicId, taskName, taskNumber and
 * del. The hazard and control fields are [Ignore], so they exist only in JSON or when copied from
 * a TopicTaskQueryResult.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SafetyJSA.ViewModels;
using SQLite;

namespace SafetyJSA.Models;

[Table("topicTasks")]
public class TopicTask
{
    [JsonProperty("taskId")]
    [Column("taskId")]
    [PrimaryKey]
    public int TaskId { get; set; }

    /// <summary>
    /// Not in JSON and must be set locally; the index allows many tasks per topic.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name ="topicTasksTopicIdIdx",Unique =false)]
    public int TopicId { get; set; }

    [JsonProperty("taskName")]
    [Column("taskName")]
    public string Name { get; set; }

    [JsonProperty("taskNumber")]
    [Column("taskNumber")]
    public int Number { get; set; }

    /// <summary>
    /// This field and those down to ControlSort are JSON-only. A task read straight from topicTasks
    /// leaves them at null or 0.
    /// </summary>
    [JsonProperty("hazards")]
    [Ignore]
    public string Hazards { get; set; }

    [JsonProperty("taskHazardId")]
    [Ignore]
    public string TaskHazardId { get; set; }

    [JsonProperty("hazardId")]
    [Ignore]
    public int HazardId { get; set; }

    [JsonProperty("hazardRiskLevel")]
    [Ignore]
    public int HazardRiskLevel { get; set; }

    [JsonProperty("hazardSort")]
    [Ignore]
    public string HazardSort { get; set; }

    [JsonProperty("hazardNotes")]
    [Ignore]
    public string HazardNotes { get; set; }

    [JsonProperty("controls")]
    [Ignore]
    public string Controls { get; set; }

    [JsonProperty("taskHazardControlId")]
    [Ignore]
    public string TaskHazardControlId { get; set; }

    [JsonProperty("controlId")]
    [Ignore]
    public int ControlId { get; set; }

    [JsonProperty("controlNotes")]
    [Ignore]
    public string ControlNotes { get; set; }

    [JsonProperty("controlSort")]
    [Ignore]
    public string ControlSort { get; set; }

    /// <summary>
    /// Stored but never serialized.
    /// </summary>
    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }
}
