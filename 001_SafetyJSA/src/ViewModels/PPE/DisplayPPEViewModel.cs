/*
 * Holds the sequence number and name of one PPE item for display and raises change notifications
 * through SetProperty when either is set. It loads nothing itself and only keeps what its caller
 * assigns.
 */
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels.PPE;

public class DisplayPPEViewModel : BaseViewModel
{
    #region Private Fields
    private int _SequenceNumber;
    private string _Name;
    #endregion Private Fields

    #region Public Properties
    public int SequenceNumber 
    {
        get => _SequenceNumber;
        set => SetProperty(ref _SequenceNumber, value); 
    }
    
    public string Name 
    { 
        get => _Name;
        set => SetProperty(ref _Name, value);
    }
    #endregion Public Properties

    #region Constructors
    public DisplayPPEViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
    {
        
    }

    // this constructor is only used for unit testing and maui
    public DisplayPPEViewModel() : this(null, null)
    {
        
    }
    #endregion Constructors

} // class
