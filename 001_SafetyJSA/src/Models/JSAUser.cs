/*
 * A user record read from JSON with mostly one- or two-letter keys and stored in the SQLite table
 * users. Only three values are persisted: the user id, which is the primary key in column u, and
 * the first and last names in columns f and l. Every other field is marked Ignore and exists only
 * in JSON. This includes the credentials, the session token, the permission settings and the group
 * list. A user loaded back from SQLite therefore has those fields unset.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("users")]
public class JSAUser
{
    [JsonProperty("a")]
    [Ignore]
    public string AccountId { get; set; }

    [JsonProperty("j")]
    [Ignore]
    public string JSAUserId { get; set; }

    [JsonProperty("u")]
    [Column("u"), PrimaryKey]
    public string UserId { get; set; }

    [JsonProperty("uuid")]
    [Ignore]
    public string UUID { get; set; }

    [JsonProperty("tuuid")]
    [Ignore]
    public string TabletUUID { get; set; }

    [JsonProperty("un")]
    [Ignore]
    public string Username { get; set; }

    [JsonProperty("p")]
    [Ignore]
    public string Password { get; set; }

    [JsonProperty("e")]
    [Ignore]
    public string Email { get; set; }

    [JsonProperty("f")]
    [Column("f")]
    public string FirstName { get; set; }

    [JsonProperty("l")]
    [Column("l")]
    public string LastName { get; set; }

    [JsonProperty("s")]
    [Ignore]
    public string SignatureFile { get; set; }

    [JsonProperty("sel")]
    [Ignore]
    public string Selected { get; set; }

    /// <summary>
    /// Both permission values are nullable ints. When the aah or aac key is absent from the JSON,
    /// they stay null rather than becoming 0.
    /// </summary>
    [JsonProperty("aah")]
    [Ignore]
    public int? AllowAddHazards { get; set; }

    [JsonProperty("aac")]
    [Ignore]
    public int? AllowAddControls { get; set; }

    [JsonProperty("aud")]
    [Ignore]
    public string AllowUserDelete { get; set; }

    [JsonProperty("dt")]
    [Ignore]
    public string DocumentTitle { get; set; }

    [JsonProperty("ra")]
    [Ignore]
    public string RequireApprovals { get; set; }

    [JsonProperty("al")]
    [Ignore]
    public string ApprovalLevel { get; set; }

    [JsonProperty("ug")]
    [Ignore]
    public string UserGroups { get; set; }

    [JsonProperty("sessionToken")]
    [Ignore]
    public string SessionToken { get; set; }
}
