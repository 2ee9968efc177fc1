/*
 * A hazard record used for JSON and for the SQLite table hazards. The id, name and description are
 * stored under the columns hazardId, name and desc.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("hazards")]
public class Hazard
{
    [JsonProperty("hazardId")]
    [Column("hazardId"), PrimaryKey]
    public int HazardId { get; set; }

    [JsonProperty("hazardName")]
    [Column("name")]
    public string Name { get; set; }

    [JsonProperty("hazardDesc")]
    [Column("desc")]
    public string Description { get; set; }

    /// <summary>
    /// The task-hazard id, notes and risk level are JSON-only, so they are lost when a hazard is
    /// read back from the table.
    /// </summary>
    [JsonProperty("taskHazardId")]
    [Ignore]
    public string TaskHazardId { get; set; }

    [JsonProperty("notes")]
    [Ignore]
    public string Notes { get; set; }

    [JsonProperty("riskLevel")]
    [Ignore]
    public string RiskLevel { get; set; }

}
