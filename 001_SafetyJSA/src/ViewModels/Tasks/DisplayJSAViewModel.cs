/*
 * Builds a three-level display tree of tasks, hazards and controls from flat TopicTask rows. Rows
 * passed to DisplayTaskViewModel.AddHazard fill the task's heading from the first row and find or
 * create the DisplayHazardViewModel for the row's HazardId. The row is then passed on to
 * AddControl, which fills the hazard's heading and adds one DisplayControlViewModel for it. Hazard
 * and control view models show their notes only when the notes are not blank, and they recompute
 * IsNotesVisible whenever Notes changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels.Tasks;

#region DisplayControlViewModel
public class DisplayControlViewModel : BaseViewModel
{
    #region Private Fields
    private int _TaskId;
    private int _HazardId;
    private int _ControlId;
    private int _TaskHazardId;
    private string _Name;
    private string _Notes;
    private bool _IsNotesVisible;
    #endregion Private Fields
    
    #region Public Properties
    public int TaskId 
    { 
        get => _TaskId; 
        set => SetProperty(ref _TaskId, value);
    }
    
    public int HazardId 
    { 
        get => _HazardId; 
        set => SetProperty(ref _HazardId, value);
    }

    public int ControlId 
    { 
        get => _ControlId; 
        set => SetProperty(ref _ControlId, value);
    }

    public int TaskHazardId 
    { 
        get => _TaskHazardId; 
        set => SetProperty(ref _TaskHazardId, value);
    }

    public string Name 
    { 
        get => _Name; 
        set => SetProperty(ref _Name, value);
    }

    public string Notes 
    { 
        get => _Notes; 
        set => SetProperty(ref _Notes, value);
    }

    public bool IsNotesVisible 
    { 
        get => _IsNotesVisible; 
        set => SetProperty(ref _IsNotesVisible, value);
    }
    #endregion Public Properties

    #region Constructors
    public DisplayControlViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
    {

    }

    // Required for unit testing and galaXaml
    public DisplayControlViewModel() : this(null, null)
    {
        
    }
    #endregion Constructors

    #region Overrides
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        // This is recomputed on every Notes change, so null, empty or whitespace-only notes hide
        // the notes area.
        if (propertyName == nameof(Notes))
        {
            IsNotesVisible = !string.IsNullOrWhiteSpace(Notes);
        }
    }
    #endregion Overrides

} // class DisplayControlViewModel
#endregion DisplayControlViewModel

#region DisplayHazardViewModel
public class DisplayHazardViewModel : BaseViewModel
{
    #region Private Fileds
    private int _TaskId;
    private int _HazardId;
    private string _Name;
    private string _RiskLetter;
    private string _Notes;
    private bool _IsNotesVisible;
    private bool _IsRiskLevelVisible;
    #endregion Private Fileds

    #region Public Properties
    public int TaskId 
    { 
        get => _TaskId; 
        set => SetProperty(ref _TaskId, value);
    }
    
    public int HazardId 
    { 
        get => _HazardId; 
        set => SetProperty(ref _HazardId, value);
    }

    public string Name 
    { 
        get => _Name; 
        set => SetProperty(ref _Name, value);
    }

    public string RiskLetter 
    { 
        get => _RiskLetter; 
        set => SetProperty(ref _RiskLetter, value);
    }

    public string Notes 
    { 
        get => _Notes; 
        set => SetProperty(ref _Notes, value);
    }

    public bool IsNotesVisible 
    { 
        get => _IsNotesVisible; 
        set => SetProperty(ref _IsNotesVisible, value);
    }

    public bool IsRiskLevelVisible 
    { 
        get => _IsRiskLevelVisible; 
        set => SetProperty(ref _IsRiskLevelVisible, value);
    }

    /// <summary>
    /// This is filled only through AddControl, with one entry for each row whose hazard is a real
    /// one.
    /// </summary>
    public ObservableCollection<DisplayControlViewModel> Controls { get; } = new ();
    #endregion Public Properties

    #region Constructors
    public DisplayHazardViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
    {

    }

    // Required for unit testing and galaXaml
    public DisplayHazardViewModel() : this(null, null)
    {
        
    }
    #endregion Constructors

    #region Overrides
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        // The same rule applies as for controls: blank notes hide the notes area.
        if (propertyName == nameof(Notes))
        {
            IsNotesVisible = !string.IsNullOrWhiteSpace(Notes);
        }
    }
    #endregion Overrides

    #region Public Method
    /// <summary>
    /// This is called once for each row of this hazard. The first call, while HazardId is still 0,
    /// fills the header, and later calls only add controls.
    /// </summary>
    public void AddControl(TopicTask task)
    {
        // if this is a new hazard with no controls yet
        var hazardName = RemoveBrAndNotes(task.Hazards);
        // HazardId 0 in the row means the task has no hazard yet, so a prompt replaces the name.
        // Otherwise Hazards "Fall<br>x" becomes the hazard label followed by ": Fall".
        if (task.HazardId == 0)
        {
            hazardName = AppResources.LblEnterHazard;
        }
        else
        {
            hazardName = $"{AppResources.LblHazard}: {hazardName}";
        }

        // The header is filled only while this view model's HazardId is 0. A row with HazardId 0
        // keeps it at 0, so each such row fills the placeholder header again.
        if (HazardId == 0) 
        {
            HazardId = task.HazardId;            
            Name = hazardName;
            // A risk level of 1 shows L, 2 shows M and any other value shows H. IsRiskLevelVisible
            // hides the letter when the level is 0.
            RiskLetter = task.HazardRiskLevel == 1 ? "L" : task.HazardRiskLevel == 2 ? "M" : "H";
            Notes = task.HazardNotes;
            IsRiskLevelVisible = task.HazardRiskLevel != 0;
        }

        // add this control
        if (hazardName != AppResources.LblEnterHazard) 
        {
            // This is reached only for rows with a real hazard, since only those have a label
            // other than the enter-hazard prompt.
            var controlName = RemoveBrAndNotes(task.Controls);
            // ControlId 0 gives the enter-control prompt, which marks a hazard that has no
            // controls yet.
            if (task.ControlId == 0)
            {
                controlName = AppResources.LblEnterControl;
            }
            else
            {
                controlName = $"{AppResources.LblControl}: {controlName}";
            }

            // TaskHazardId arrives as text. Null becomes 0, and text that is not a number makes
            // int.Parse throw.
            var displayControlViewModel = new DisplayControlViewModel()
            {       
                ControlId = task.ControlId,
                HazardId = task.HazardId,
                TaskId = task.TaskId,
                TaskHazardId = int.Parse(task.TaskHazardId ?? "0"),
                Name = controlName, 
                Notes = task.ControlNotes
            };

            Controls.Add(displayControlViewModel);
        }
    }
    #endregion Public Method

    #region Private Method
    /// <summary>
    /// Keeps only the text before the first "&lt;br&gt;", so "Slip&lt;br&gt;wet" gives "Slip". Null
    /// gives an empty string, and text without the tag is returned whole.
    /// </summary>
    private string RemoveBrAndNotes(string name)
    {
        if (name == null)
        {
            return "";
        }

        var result = name;
        if (result.Contains("<br>"))
        {
            result = result.Substring(0, result.IndexOf("<br>"));
        }

        return result;
    }
    #endregion Private Method

} // class DisplayHazardViewModel
#endregion DisplayHazardViewModel

#region DisplayTaskViewModel
public class DisplayTaskViewModel : BaseViewModel
{
    #region Private Fields
    private int _Number;
    private int _TaskId;
    private string _Name;
    #endregion Private Fields

    #region Public Properties
    public int Number 
    { 
        get => _Number; 
        set => SetProperty(ref _Number, value);
    }

    public int TaskId 
    { 
        get => _TaskId;
        set => SetProperty(ref _TaskId, value);
    }

    public string Name 
    { 
        get => _Name;
        set => SetProperty(ref _Name, value);
    }

    /// <summary>
    /// This is created in the constructor. AddHazard keeps one entry for each distinct HazardId, in
    /// the order each is first seen.
    /// </summary>
    public ObservableCollection<DisplayHazardViewModel> Hazards { get; }
    #endregion Public Properties

    #region "Constructors"
    public DisplayTaskViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
    {
        Hazards = new ObservableCollection<DisplayHazardViewModel>();
    }

    // Required for unit testing and galaXaml
    public DisplayTaskViewModel() : this(null, null)
    {
        
    }
    #endregion "Constructors"

    #region Public Method
    /// <summary>
    /// This is called once for each row of this task. The first call, while TaskId is 0, sets the
    /// heading, so Number 2 and Name "X" give the task label followed by " (2): X".
    /// </summary>
    public void AddHazard(TopicTask task)
    {
        // if this is a new task with no hazards yet
        if (TaskId == 0)
        {
            Number = task.Number;
            TaskId = task.TaskId;
            Name = $"{AppResources.LblTask} ({Number}): {task.Name}";
        }

        // if this is the first time adding this hazard 
        var displayHazardViewModel = Hazards.FirstOrDefault(x => x.HazardId == task.HazardId);
        if (displayHazardViewModel == null)
        {
            // A new hazard starts with only its TaskId. AddControl fills its header from this same
            // row.
            displayHazardViewModel = new DisplayHazardViewModel()
            {
                TaskId = task.TaskId
            };
            Hazards.Add(displayHazardViewModel);
        }

        // Add the control
        displayHazardViewModel.AddControl(task);
    }
    #endregion Public Method

} // class DisplayTaskViewModel
#endregion DisplayTaskViewModel
