/*
 * A hazard attached to one task of a topic, stored in the topicTaskHazards table and also read and
 * written as JSON. Attributes split the fields three ways: some are stored and sent, some are only
 * stored, and some are only sent. A bindable selection flag raises PropertyChanged for UI lists.
 */
using Newtonsoft.Json;
using SafetyJSA.Models;
using SafetyJSA.ViewModels;
using SQLite;
using System.ComponentModel;

namespace SafetyJSA.Models;

[Table("topicTaskHazards")]
public class TaskHazard: INotifyPropertyChanged
{
    /// <summary>
    /// Both topic and task keys stay out of JSON, so the code must set them before saving a parsed
    /// hazard. The non-unique index allows many hazard rows per topic.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name = "topicTaskHazardsTopicIdIdx",Unique =false)]
    public int TopicId { get; set; }

    [JsonIgnore]
    [Column("taskId")]
    public int TaskId { get; set; }

    [JsonProperty("hazardId")]
    [Column("hazardId")]
    public string HazardId { get; set; }

    [JsonProperty("hazardName")]
    [Column("hazards")]
    public string Name { get; set; }

    /// <summary>
    /// Only in JSON; [Ignore] keeps it out of the table, so it is lost after a database round trip.
    /// </summary>
    [JsonProperty("hazardDesc")]
    [Ignore]
    public string Description { get; set; }

    [JsonProperty("taskHazardId")]
    [Column("taskHazardId")]
    [PrimaryKey]
    public int TaskHazardId { get; set; }

    [JsonProperty("notes")]
    [Column("hazardNotes")]
    public string Notes { get; set; }

    [JsonProperty("riskLevel")]
    [Column("hazardRiskLevel")]
    public int RiskLevel { get; set; }

    [JsonIgnore]
    [Column("hazardSort")]
    public int Sort { get; set; }

    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }

    /// <summary>
    /// Backing value for IsSelected; not tagged [Ignore].
    /// </summary>
    private bool _IsSelected { get; set; }

    /// <summary>
    /// UI-only selection state, excluded from both JSON and the table. Every assignment raises
    /// PropertyChanged, even when the value is unchanged.
    /// </summary>
    [JsonIgnore]
    [Ignore]
    public bool IsSelected 
    {
        get => _IsSelected;
        set
        {
            _IsSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Derived from RiskLevel, not stored: 1, 2 and 3 give "L", "M" and "H". Any other value, such
    /// as 0 or 4, gives "?".
    /// </summary>
    [JsonIgnore]
    [Ignore]
    public string RiskLetter 
    {
        get
        {
            switch(RiskLevel)
            {
                case 1:
                    return "L";
                case 2:
                    return "M";
                case 3:
                    return "H";
                default:
                    return "?";
            }
        } 
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Callers pass no name, so the event carries a null property name. Bindings conventionally
    /// read that as all properties having changed.
    /// </summary>
    protected void OnPropertyChanged(string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
