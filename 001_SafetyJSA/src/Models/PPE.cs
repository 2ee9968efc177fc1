/*
 * A requirement record stored in the SQLite table perProEquip and exchanged as JSON. The id,
 * description and sort value are persisted. The topic link id and the notes are JSON-only.
 */
using Newtonsoft.Json;
using SQLite;

namespace SafetyJSA.Models
{
    [Table("perProEquip")]
    public class PPE
    {
        [JsonProperty("reqPPEId")]
        [Column("reqPPEId"), PrimaryKey]
        public int ReqPPEId { get; set; }

        [JsonProperty("topicReqPPEId")]
        [Ignore]
        public string TopicReqPPEId { get; set; }

        [JsonProperty("desc")]
        [Column("desc")]
        public string Description { get; set; }

        /// <summary>
        /// The property name is lowercase, but it still maps to the JSON key notes.
        /// </summary>
        [JsonProperty("notes")]
        [Ignore]
        public string notes { get; set; }

        [JsonProperty("sort")]
        [Column("sort")]
        public int Sort { get; set; }
    }
}
