/*
 * Links a topic to a user, along with a signature file reference and change flags, in the
 * topicUsers table.
 */
using Newtonsoft.Json;
using SafetyJSA.ViewModels;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models
{
    [Table("topicUsers")]
    public class TopicUser
    {
        /// <summary>
        /// As primary key, TopicId allows at most one row per topic, so a second user for the same
        /// topic replaces or conflicts with the first.
        /// </summary>
        [Column("topicId")]
        [PrimaryKey]
        [Indexed(Name = "topicUsersTopicIdIdx")]
        public int TopicId { get; set; }

        [Column("u")]
        public int UserId { get; set; }

        [Column("del")]
        public int Delete { get; set; }

        [Column("s")]
        public string SignatureFile { get; set; }

        [Column("modified")]
        public int Modified { get; set; }
    }
}
