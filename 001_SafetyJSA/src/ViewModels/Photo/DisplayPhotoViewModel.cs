/*
 * Exposes a photo's topic, id, file, description and task as separate bindable properties,
 * alongside the full photo record, for a display page. Each setter only stores the value and
 * raises change notification when it differs.
 */
using SafetyJSA.Models;
using SafetyJSA.Services;

namespace SafetyJSA.ViewModels.Photo
{
    public class DisplayPhotoViewModel : BaseViewModel
    {
        #region Variables

        private int _TopicId;
        private int _PictureId;
        private string _File;
        private string _Description;
        private int _TaskId;
        private string _Task;
        private Models.Photo _PhotoRecord;

        #endregion

        #region Properties

        public int TopicId
        {
            get { return _TopicId; }
            set
            {
                SetProperty(ref _TopicId, value);
            }
        }

        public int PictureId
        {
            get { return _PictureId; }
            set
            {
                SetProperty(ref _PictureId, value);
            }
        }

        public string File
        {
            get { return _File; }
            set
            {
                SetProperty(ref _File, value);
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

        public int TaskId
        {
            get { return _TaskId; }
            set
            {
                SetProperty(ref _TaskId, value);
            }
        }

        public string Task
        {
            get { return _Task; }
            set
            {
                SetProperty(ref _Task, value);
            }
        }

        /// <summary>
        /// Setting PhotoRecord does not update the separate properties, and they do not update it,
        /// so callers must set whichever ones the page binds to.
        /// </summary>
        public Models.Photo PhotoRecord
        {
            get { return _PhotoRecord; }
            set
            {
                SetProperty(ref _PhotoRecord, value);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The parameterless constructor passes nulls, leaving BaseViewModel to supply the
        /// services.
        /// </summary>
        public DisplayPhotoViewModel() : this(null, null) { }

        public DisplayPhotoViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
        {
        }

        #endregion
    }
}
