using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models;

//It would act more like a usergroup, because a user can be a part of several groups
[Table("groups")]
public class UserGroup
{
    /// <summary>
    /// Key "g" is used both as the JSON name and as the column name.
    /// </summary>
    [JsonProperty("g")]
    [Column("g")]
    [PrimaryKey]
    public int GroupId { get; set; }

    [JsonProperty("gn")]
    [Column("gn")]
    public string Name { get; set; }
}
