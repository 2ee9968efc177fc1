/*
 * Holds a chemical's name and description as bindable properties for a read-only display page,
 * with no loading logic of its own.
 */
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels.Chemical
{
    public class DisplayChemicalViewModel : BaseViewModel
    {
        #region Variables

        private string _Name;
        private string _Description;

        #endregion

        #region Properties

        public string Name
        {
            get { return _Name; }
            set
            {
                SetProperty(ref _Name, value);
            }
        }

        public string Description
        {
            get { return _Description; }
            set
            {
                SetProperty(ref _Description, value);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor passes nulls, leaving BaseViewModel to supply the routing
        /// and variables services.
        /// </summary>
        public DisplayChemicalViewModel() : this(null, null) { }

        public DisplayChemicalViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
        {
        }

        #endregion
    }
}
