/*
 * Lets the user choose which controls apply to one hazard of a task within a topic, and add new
 * control entries to the list. Navigation query values set the four ids. Each time the page
 * appears it decides whether adding is allowed, then loads the hazard and the control list at the
 * same time. A loaded control starts checked when it already has a nonzero link id. Update saves
 * checked controls, deletes unchecked ones that had a link, and navigates back only if every call
 * succeeded. Every data-provider call goes through a TryTo wrapper that turns an exception into 0,
 * false or null.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.Models;
using SafetyJSA.Services;
using SafetyJSA.LocalizationResources;
using Splat;
using Quararel.Maui.Services;

namespace SafetyJSA.ViewModels.Tasks
{
    /// <summary>
    /// The navigation keys "id", "taskid", "hazardid" and "taskhazardid" fill TopicId, TaskId,
    /// HazardId and TaskHazardId.
    /// </summary>
    [QueryProperty(nameof(TopicId), "id")]
    [QueryProperty(nameof(TaskId), "taskid")]
    [QueryProperty(nameof(HazardId), "hazardid")]
    [QueryProperty(nameof(TaskHazardId), "taskhazardid")]
    public class AddEditControlsViewModel : BaseViewModel
    {
        public int TopicId { get; set; }
        public int TaskId { get; set; }
        public int HazardId { get; set; }
        public int TaskHazardId { get; set; }
        public ObservableCollection<TaskHazardControl> Controls { get; }

        private readonly IDialogService _DialogService;
        private readonly IVariables _Variables;

        private bool _CanAddControls;
        public bool CanAddControls
        {
            get => _CanAddControls;
            set => SetProperty(ref _CanAddControls, value);
        }

        private string _NewControl;
        public string NewControl
        {
            get => _NewControl;
            set => SetProperty(ref _NewControl, value);
        }

        public IAsyncRelayCommand SaveNewControlCommand { get; }

        private TaskHazard _Hazard;
        public TaskHazard Hazard
        {
            get => _Hazard;
            set => SetProperty(ref _Hazard, value);
        }

        public IAsyncRelayCommand UpdateCommand { get; }

        public AddEditControlsViewModel(
            IRoutingService routing,
            IVariables variables,
            IDialogService dialogService)
            : base(routing, variables)
        {
            // When null is passed, as the parameterless constructor does, the dialog service comes
            // from the Splat locator; _Variables is always taken from the locator, and the
            // variables argument only goes to the base class.
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
            _Variables = Locator.Current.GetService<IVariables>();

            SaveNewControlCommand = new AsyncRelayCommand(SaveNewControl);
            Controls = new ObservableCollection<TaskHazardControl>();
            UpdateCommand = new AsyncRelayCommand(Update);
        }
        public AddEditControlsViewModel() : this(null, null, null)
        {

        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            // Adding is allowed only when AddControls is exactly 1 and the device is online; a
            // value such as 0 or 2 disables it.
            if (_Variables.AddControls == 1 && IsOnline)
            {
                CanAddControls = true;
            }
            else
            {
                CanAddControls = false;
            }

            // Both loads run concurrently, and IsBusy stays true until both have finished.
            await Task.WhenAll(LoadHazard(), LoadControls());

            IsBusy = false;
        }

        async Task SaveNewControl()
        {
            // Null or empty text is blocked and does not reach the data provider.
            if (!string.IsNullOrEmpty(NewControl))
            {
                IsBusy = true;

                var result = await TryToSaveNewControlToDataProvider();

                // A result of 0 covers both a provider failure and a caught exception. A result of
                // 1 clears the text and reloads the list. Any other value shows no dialog and
                // keeps the typed text.
                if (result == 0)
                {
                    await _DialogService.DisplayAlert(AppResources.TitleErrorSavingControl, string.Empty, AppResources.BtnOK);
                    IsBusy = false;
                    return;
                }
                else if (result == 1)
                {
                    await _DialogService.DisplayAlert(AppResources.TitleSuccessSavedControl, string.Empty, AppResources.BtnOK);
                    NewControl = "";
                    await LoadControls();
                }
                
                IsBusy = false;
            }
        }

        async Task LoadControls()
        {
            // Clearing first keeps repeated page appearances and post-save reloads from
            // duplicating entries.
            if (Controls.Count > 0)
            {
                Controls.Clear();
            }

            var controls = await TryToGetControlsFromDataProvider();

            // Null means the provider call failed, so a failure leaves the list empty, just as an
            // empty result does.
            if (controls == null || controls.Count == 0)
            {
                return;
            }

            foreach (var control in controls)
            {
                // A nonzero TaskHazardControlId marks a control already linked to this hazard, so
                // it starts checked; 0 starts unchecked.
                control.IsSelected = control.TaskHazardControlId != 0;
                Controls.Add(control);
            }
        }
        async Task LoadHazard()
        {
            // Hazard becomes null when the fetch throws or when no hazard matches TaskHazardId.
            Hazard = await TryToGetHazardFromDataProvider();
        }

        async Task Update()
        {            
            IsBusy = true;

            var success = true;

            foreach (var control in Controls)
            {
                if (control.IsSelected)
                {
                    // The non-short-circuit & keeps processing after a failure: if the first save
                    // returns false, success stays false but the remaining controls are still
                    // saved or deleted.
                    success = success & await TryToSaveControlToDataProvider(control);
                }
                else if (!control.IsSelected && control.TaskHazardControlId != 0)
                {
                    success = success & await TryToDeleteControlFromDataProvider(control);
                }
            }

            // On any failure the page stays open, so the user can retry with the same selections.
            if (!success)
            {
                await _DialogService.DisplayAlert(AppResources.TitleErrorUpdatingControl, string.Empty, AppResources.BtnOK);
                IsBusy = false;
                return;
            }
           
            await Routing.GoBack();
            IsBusy = false;
        }

        async Task<int> TryToSaveNewControlToDataProvider()
        {
            try { return await DataProvider.SaveNewControl(NewControl); }
            catch { return 0; }
        }

        async Task<bool> TryToSaveControlToDataProvider(TaskHazardControl control)
        {
            try { return await DataProvider.Save(TopicId, control); }
            catch { return false; }
        }

        async Task<bool> TryToDeleteControlFromDataProvider(TaskHazardControl control)
        {
            try { return await DataProvider.Delete(TopicId, control); }
            catch { return false; }
        }

        async Task<TaskHazard> TryToGetHazardFromDataProvider()
        {
            try
            {
                var hazards = await DataProvider.GetTaskHazards(TopicId, TaskId);
                // FirstOrDefault yields null when no hazard has a matching TaskHazardId.
                return hazards.FirstOrDefault(x => x.TaskHazardId == TaskHazardId);
            }
            catch { return null; }
        }

        async Task<List<TaskHazardControl>> TryToGetControlsFromDataProvider()
        {
            try { return await DataProvider.GetTaskHazardControls(TopicId, TaskId, HazardId, TaskHazardId); }
            catch { return null; }
        }
    }
}
