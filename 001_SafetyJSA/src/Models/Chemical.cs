/*
 * A chemical record used both as a JSON payload and as a row in the SQLite table chemical, keyed
 * by chemicalId.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("chemical")]
public class Chemical
{
    [JsonProperty("chemicalId")]
    [Column("chemicalId"), PrimaryKey]
    public int ChemicalId { get; set; }

    [JsonProperty("name")]
    [Column("name")]
    public string Name { get; set; }

    [JsonProperty("hazard")]
    [Column("hazard")]
    public string Hazard { get; set; }
}
