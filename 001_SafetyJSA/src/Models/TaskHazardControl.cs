/*
 * A control linked to one task hazard within a topic, stored in the topicTaskControls table and
 * exchanged as JSON. TaskHazardId ties it to a TaskHazard row. Like TaskHazard, it has a selection
 * flag that notifies the UI.
 */
using Newtonsoft.Json;
using SafetyJSA.Models;
using SafetyJSA.ViewModels;
using SQLite;
using System.ComponentModel;

namespace SafetyJSA.Models;

[Table("topicTaskControls")]
public class TaskHazardControl : INotifyPropertyChanged
{
    /// <summary>
    /// Topic and task keys are not in JSON and must be assigned locally. The non-unique index
    /// allows many controls per topic.
    /// </summary>
    [JsonIgnore]
    [Column("topicId")]
    [Indexed(Name = "topicTaskControlsTopicIdIdx", Unique = false)]
    public int TopicId { get; set; }

    [JsonIgnore]
    [Column("taskId")]
    public int TaskId { get; set; }

    [JsonProperty("controlId")]
    [Column("controlId")]
    public int ControlId { get; set; }

    [JsonProperty("controlName")]
    [Column("controls")]
    public string Name { get; set; }

    [JsonProperty("taskHazardControlId")]
    [Column("taskHazardControlId")]
    [PrimaryKey]
    public int TaskHazardControlId { get; set; }

    [JsonProperty("notes")]
    [Column("controlNotes")]
    public string Notes { get; set; }

    /// <summary>
    /// Links this control to TaskHazard.TaskHazardId; it is sent in JSON and stored, so the link
    /// survives both paths.
    /// </summary>
    [JsonProperty("taskHazardId")]
    [Column("taskHazardId")]
    public int TaskHazardId { get; set; }

    [JsonIgnore]
    [Column("controlSort")]
    public int Sort { get; set; }

    [JsonIgnore]
    [Column("del")]
    public int Delete { get; set; }

    private bool _IsSelected { get; set; }

    /// <summary>
    /// Not stored and not serialized. Each set raises PropertyChanged with a null name.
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

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
