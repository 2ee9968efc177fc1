/*
 * Holds the sequence number and name for one training entry, each raising change notification
 * through SetProperty; it has no loading or commands.
 */
using SafetyJSA.Models;
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels.Training
{
    public class DisplayTrainingViewModel : BaseViewModel
    {
        private int _SequenceNumber;
        public int SequenceNumber
        {
            get => _SequenceNumber;
            set => SetProperty(ref _SequenceNumber, value);
        }

        private string _Name;
        public string Name
        {
            get => _Name;
            set => SetProperty(ref _Name, value);
        }

        public DisplayTrainingViewModel(
            IRoutingService routing,
            IVariables variables)
            : base(routing, variables)
        {

        }
        /// <summary>
        /// Passes nulls for routing and variables to the base class.
        /// </summary>
        public DisplayTrainingViewModel() : this(null, null)
        {
        }
    }
}
