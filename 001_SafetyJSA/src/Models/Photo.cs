/*
 * A photo record for the SQLite table topicPhotos, keyed by pictureId and indexed by topicId.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models;

[Table("topicPhotos")]
public class Photo
{
    /// <summary>
    /// TopicId, Modified and Delete are stored but never serialized, so they must be set locally
    /// after deserializing.
    /// </summary>
    [JsonIgnore]
    [Column("topicId"), Indexed(Name = "topicPhotosTopicIdIdx")]
    public int TopicId { get; set; }

    [JsonProperty("pictureId")]
    [Column("pictureId"), PrimaryKey]
    public int PictureId { get; set; }

    [JsonProperty("taskId")]
    [Column("taskId")]
    public int TaskId { get; set; }

    [JsonProperty("file")]
    [Column("file")]
    public string File { get; set; }

    /// <summary>
    /// Name is JSON-only; a photo read from the table has no name.
    /// </summary>
    [JsonProperty("name")]
    [Ignore]
    public string Name { get; set; }

    [JsonProperty("desc")]
    [Column("desc")]
    public string Description { get; set; }

    [JsonIgnore]
    [Column("modified")]
    public int Modified { get; set; }

    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }
}
