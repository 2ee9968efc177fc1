/*
 * A required item of protective equipment linked to a topic, stored in topicPPE and exchanged as
 * JSON. ReqPPEId refers to the item itself, and TopicReqPPEId identifies this particular link.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SafetyJSA.ViewModels;
using SQLite;

namespace SafetyJSA.Models
{
    [Table("topicPPE")]
    public class TopicPPE
    {
        /// <summary>
        /// Set locally, not from JSON; the index allows many rows per topic.
        /// </summary>
        [JsonIgnore]
        [Column("topicId")]
        [Indexed(Name = "topicPPETopicIdIdx", Unique = false)]
        public int TopicId { get; set; }

        [JsonProperty("reqPPEId")]
        [Column("reqPPEId")]
        public int ReqPPEId { get; set; }

        [JsonProperty("topicReqPPEId")]
        [Column("topicReqPPEId")]
        [PrimaryKey]
        public int TopicReqPPEId { get; set; }

        [JsonProperty("desc")]
        [Column("desc")]
        public string Description { get; set; }

        [JsonProperty("notes")]
        [Column("notes")]
        public string Notes { get; set; }

        [JsonProperty("sort")]
        [Column("sort")]
        public int Sort { get; set; }

        [JsonIgnore]
        [Column("del")]
        public int Delete { get; set; }

        /// <summary>
        /// UI-only state, neither stored nor serialized. Unlike TaskHazard's flag, setting it
        /// raises no change event.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool IsSelected { get; set; }
    }
}
