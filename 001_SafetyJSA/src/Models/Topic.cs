/*
 * The topic header record, stored in the topics table and exchanged as JSON. Its sections travel
 * only in JSON, and an explicit conversion flattens the topic into a SaveTopicMessage. Some fields
 * exist only in JSON and some only in the table, so a topic loaded from the database lacks the
 * JSON-only ones.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;
using System.Linq;

namespace SafetyJSA.Models;

[Table("topics")]
public class Topic
{
    [JsonProperty("topicId")]
    [Column("topicId")]
    [PrimaryKey]
    public int TopicId { get; set; }

    [JsonProperty("name")]
    [Column("name")]
    public string Name { get; set; }

    [JsonProperty("number")]
    [Column("number")]
    public string Number { get; set; }

    [JsonProperty("div")]
    [Column("div")]
    public string Division { get; set; }

    [JsonProperty("proj")]
    [Column("proj")]
    public string Project { get; set; }

    [JsonProperty("loc")]
    [Column("loc")]
    public string Location { get; set; }

    /// <summary>
    /// ChangeDate, Author, Company, PictureFile and Sections are [Ignore], so they come only from
    /// JSON and are never stored.
    /// </summary>
    [JsonProperty("changeDate")]
    [Ignore]
    public string ChangeDate { get; set; }

    [JsonProperty("author")]
    [Ignore]
    public string Author { get; set; }

    [JsonProperty("company")]
    [Ignore]
    public string Company { get; set; }

    /// <summary>
    /// The four layout integers and Type are read and written through StringToIntJsonConverter
    /// rather than the default number handling.
    /// </summary>
    [JsonProperty("reportLayout")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("reportLayout")]
    public int ReportLayout { get; set; }

    [JsonProperty("headerLayout")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("headerLayout")]
    public int HeaderLayout { get; set; }

    [JsonProperty("taskLayout")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("taslkLayout")]
    public int TaskLayout { get; set; }

    [JsonProperty("footerLayout")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("footerLayout")]
    public int FooterLayout { get; set; }

    [JsonProperty("status")]
    [Column("status")]
    public string Status { get; set; }

    [JsonProperty("pictureFile")]
    [Ignore]
    public string PictureFile { get; set; }

    [JsonProperty("approved")]
    [Column("approved")]
    public string Approved { get; set; }

    [JsonProperty("ra")]
    [Column("ra")]
    public string RequireApprovals { get; set; }

    [JsonProperty("al")]
    [Column("al")]
    public string ApprovalLevel { get; set; }

    [JsonProperty("type")]
    [JsonConverter(typeof(StringToIntJsonConverter))]
    [Column("type")]
    public int Type { get; set; }

    [JsonProperty("sections")]
    [Ignore]
    public List<TopicSection> Sections { get; set; }

    /// <summary>
    /// Kept in the table but never in JSON.
    /// </summary>
    [JsonIgnore]
    [Column("modified")]
    public int Modified { get;set; }

    /// <summary>
    /// Sections must be non-null, or Select throws. Layouts are always sent as "0" whatever the
    /// topic holds. Sections with ids 4 and 7 and flags "1" and "0" give Sections "4,7" and
    /// ForcePageBreaks "1,0".
    /// </summary>
    public static explicit operator SaveTopicMessage(Topic topic)
    {
        return new SaveTopicMessage
        {
            TopicId = topic.TopicId.ToString(),
            Name = topic.Name,
            Number = topic.Number,
            Location = topic.Location,
            Division = topic.Division,
            Project = topic.Project,
            ReportLayout = "0",
            HeaderLayout = "0",
            TaskLayout = "0",
            FooterLayout = "0",
            Sections = string.Join(",",topic.Sections.Select(x => x.SectionId).ToArray()),
            ForcePageBreaks = string.Join(",", topic.Sections.Select(x => x.ForcePageBreak))
        };
    }
}
