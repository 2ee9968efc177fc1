/*
 * A control record shared by JSON and the SQLite table controls. Only the id and name are stored,
 * under the columns controlId and name. The task-hazard link ids and the notes exist only in JSON.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("controls")]
public class Control
{
    [JsonProperty("controlId")]
    [Column("controlId"), PrimaryKey]
    public int ControlId { get; set; }

    [JsonProperty("controlName")]
    [Column("name")]
    public string Name { get; set; }

    [JsonProperty("taskHazardControlId")]
    [Ignore]
    public string TaskHazardControlId { get; set; }

    [JsonProperty("notes")]
    [Ignore]
    public string Notes { get; set; }

    [JsonProperty("taskHazardId")]
    [Ignore]
    public string TaskHazardId { get; set; }
}
