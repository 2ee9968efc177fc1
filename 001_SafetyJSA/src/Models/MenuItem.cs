/*
 * A menu entry stored in the SQLite table menu and read from JSON, with the same short keys used
 * as column names and JSON names.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("menu")]
public class MenuItem
{
    /// <summary>
    /// RowId is stored but never serialized, so JSON menu items always arrive with RowId 0.
    /// </summary>
    [JsonIgnore]
    [Column("rowId")]
    public int RowId { get; set; }

    [Column("t")]
    [JsonProperty("t")]
    public string Title { get; set; }

    [Column("a")]
    [JsonProperty("a")]
    public string Action { get; set; }

    [Column("au")]
    [JsonProperty("au")]
    public int AuthRequired { get; set; }

    [Column("o")]
    [JsonProperty("o")]
    public int Order { get; set; }

    [Column("oo")]
    [JsonProperty("oo")]
    public int OnlineOnly { get; set; }
}
