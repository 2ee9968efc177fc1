/*
 * A row shape for a task query that also returns hazard and control columns. It declares every
 * field TopicTask ignores as a plain column, so SQLite can fill it from matching result names. An
 * explicit cast then turns it into a TopicTask.
 */
using Newtonsoft.Json;
using SafetyJSA.Converters;
using SQLite;

namespace SafetyJSA.Models;

public class TopicTaskQueryResult
{
    /// <summary>
    /// Each property maps to a result column of that name, so the query's column aliases must match
    /// these strings exactly.
    /// </summary>
    [Column("taskId")]
    public int TaskId { get; set; }

    [Column("topicId")]
    [Indexed(Name = "topicTasksTopicIdIdx", Unique = false)]
    public int TopicId { get; set; }

    [Column("taskName")]
    public string Name { get; set; }

    [Column("taskNumber")]
    public int Number { get; set; }

    /// <summary>
    /// Hazards, Controls, the id fields and the sort fields are strings. A single column may hold
    /// combined text for several hazards or controls.
    /// </summary>
    [Column("hazards")]
    public string Hazards { get; set; }

    [Column("taskHazardId")]
    public string TaskHazardId { get; set; }

    [Column("hazardId")]
    public int HazardId { get; set; }

    [Column("hazardRiskLevel")]
    public int HazardRiskLevel { get; set; }

    [Column("hazardSort")]
    public string HazardSort { get; set; }

    [Column("hazardNotes")]
    public string HazardNotes { get; set; }

    [Column("controls")]
    public string Controls { get; set; }

    [Column("taskHazardControlId")]
    public string TaskHazardControlId { get; set; }

    [Column("controlId")]
    public int ControlId { get; set; }

    [Column("controlNotes")]
    public string ControlNotes { get; set; }

    [Column("controlSort")]
    public string ControlSort { get; set; }

    [Column("del")]
    public int Delete { get; set; }

    /// <summary>
    /// Copies each of the sixteen fields one to one, with no parsing. The TopicTask gets the hazard
    /// and control values that its own table cannot hold.
    /// </summary>
    public static explicit operator TopicTask(TopicTaskQueryResult queryResult)
    {
        return new TopicTask
        {
            TaskId = queryResult.TaskId,
            TopicId = queryResult.TopicId,
            Name = queryResult.Name,
            Number = queryResult.Number,
            Hazards = queryResult.Hazards,
            TaskHazardId = queryResult.TaskHazardId,
            HazardId = queryResult.HazardId,
            HazardRiskLevel = queryResult.HazardRiskLevel,
            HazardSort = queryResult.HazardSort,
            HazardNotes = queryResult.HazardNotes,
            Controls = queryResult.Controls,
            TaskHazardControlId = queryResult.TaskHazardControlId,
            ControlId = queryResult.ControlId,
            ControlNotes = queryResult.ControlNotes,
            ControlSort = queryResult.ControlSort,
            Delete = queryResult.Delete
        };
    }
}
