/*
 * Pairs a user with a group in userGroupXRef, one row per membership.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("userGroupXRef")]
public class UserGroupCrossReference
{
    /// <summary>
    /// No key or index is declared, so the table itself does not block a duplicate pair.
    /// </summary>
    [Column("u")]
    public int UserId { get; set; }

    [Column("g")]
    public int GroupId { get; set; }
}
