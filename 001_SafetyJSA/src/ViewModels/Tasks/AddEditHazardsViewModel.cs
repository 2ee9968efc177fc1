/*
 * Manages which hazards are linked to one task of a topic, and lets the user add new hazard
 * entries. Each time the page appears it leaves edit mode, decides from the AddHazards flag and
 * connectivity whether adding is allowed, and loads the task and the hazard list at the same time.
 * Each loaded hazard is stamped with the current TaskId and starts checked when it already has a
 * link id. UpdateAll saves checked hazards, deletes unchecked linked ones, and returns to the
 * previous page only when all calls succeed. While IsEditing is true, the back button only leaves
 * edit mode.
 */
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace SafetyJSA.ViewModels.Tasks
{
    /// <summary>
    /// The navigation keys "id" and "taskid" fill TopicId and TaskId.
    /// </summary>
    [QueryProperty(nameof(TopicId), "id")]
    [QueryProperty(nameof(TaskId), "taskid")]
    public class AddEditHazardsViewModel : BaseViewModel
    {
        public int TopicId { get; set; }
        public int TaskId { get; set; }

        public ObservableCollection<TaskHazard> Hazards { get; }

        private readonly IDialogService _DialogService;
        private readonly IVariables _Variables;

        private TopicTask _CurrentTask;
        public TopicTask CurrentTask
        {
            get => _CurrentTask;
            set => SetProperty(ref _CurrentTask, value);
        }

        private bool _CanAddHazards;
        public bool CanAddHazards
        {
            get => _CanAddHazards;
            set => SetProperty(ref _CanAddHazards, value);
        }

        private string _NewHazard;
        public string NewHazard
        {
            get => _NewHazard;
            set => SetProperty(ref _NewHazard, value);
        }

        public IAsyncRelayCommand SaveNewHazardCommand { get; }
        public ICommand EditHazardCommand { get; }

        private TaskHazard _CurrentHazard;
        public TaskHazard CurrentHazard
        {
            get => _CurrentHazard;
            set => SetProperty(ref _CurrentHazard, value);
        }

        private string _CurrentHazardNotes;
        public string CurrentHazardNotes
        {
            get => _CurrentHazardNotes;
            set => SetProperty(ref _CurrentHazardNotes, value);
        }

        public ObservableCollection<DropDownListItem> RiskLevels { get; }

        private DropDownListItem _CurrentHazardSelectedRiskLevel;
        public DropDownListItem CurrentHazardSelectedRiskLevel
        {
            get => _CurrentHazardSelectedRiskLevel;
            set => SetProperty(ref _CurrentHazardSelectedRiskLevel, value);
        }

        private bool _IsEditing;
        public bool IsEditing
        {
            get => _IsEditing;
            set => SetProperty(ref _IsEditing, value);
        }

        public IAsyncRelayCommand SaveCurrentHazardCommand { get; }
        public IAsyncRelayCommand UpdateAllCommand { get; }

        public AddEditHazardsViewModel(
            IRoutingService routing,
            IVariables variables,
            IDialogService dialogService)
            : base(routing, variables)
        {
            // When null is passed, the dialog service falls back to the Splat locator; _Variables
            // is always resolved from the locator, whatever is passed in.
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
            _Variables = Locator.Current.GetService<IVariables>();

            SaveNewHazardCommand = new AsyncRelayCommand(SaveNewHazard);
            Hazards = new ObservableCollection<TaskHazard>();
            RiskLevels = new ObservableCollection<DropDownListItem>();
            UpdateAllCommand = new AsyncRelayCommand(UpdateAll);

            // The view model starts out of edit mode.
            SetEditModeTo(false);
        }
        public AddEditHazardsViewModel() : this(null, null, null)
        {

        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            // Edit mode is reset on every appearance, so returning to the page never resumes an
            // earlier edit.
            SetEditModeTo(false);           

            // Adding is allowed only when AddHazards equals 1 and the device is online.
            if (_Variables.AddHazards == 1 && IsOnline)
            {
                CanAddHazards = true;
            }
            else
            {
                CanAddHazards = false;
            }

            // The hazard list and the task load concurrently, and IsBusy is cleared once both
            // finish.
            await Task.WhenAll(LoadHazards(), LoadTask());

            IsBusy = false;
        }

        protected override async Task OnBackButton(object source)
        {
            // While editing, back only exits edit mode and the page stays open; a second back
            // press goes through the base navigation.
            if (IsEditing)
            {
                SetEditModeTo(false);
                return;
            }

            await base.OnBackButton(source);
        }

        async Task LoadTask()
        {
            CurrentTask = await TryToGetTaskFromDataProvider();
        }

        async Task LoadHazards()
        {
            if (Hazards.Count > 0)
            {
                Hazards.Clear();
            }

            var hazards = await TryToGetTaskHazardsFromDataProvider();

            if (hazards == null || hazards.Count == 0)
            {
                return;
            }

            foreach (var hazard in hazards)
            {
                // Each hazard is stamped with the TaskId from the query, so every object in the
                // list carries this page's task before it is saved.
                hazard.TaskId = TaskId;
                // A nonzero TaskHazardId means the hazard is already linked to the task, so it
                // starts checked.
                hazard.IsSelected = hazard.TaskHazardId != 0;
                Hazards.Add(hazard);
            }
        }

        async Task SaveNewHazard()
        {
            // Null or empty text is not sent to the provider.
            if (!string.IsNullOrEmpty(NewHazard))
            {
                IsBusy = true;

                var result = await TryToSaveNewHazardToDataProvider();

                // A result of 0 means failure, including a caught exception. A result of 1 clears
                // the text and reloads the list. Other values show nothing and leave the text as
                // it was.
                if (result == 0)
                {
                    await _DialogService.DisplayAlert(AppResources.TitleErrorSavingHazard, string.Empty, AppResources.BtnOK);
                    IsBusy = false;
                    return;
                }
                else if (result == 1)
                {
                    await _DialogService.DisplayAlert(AppResources.TitleSuccessSavedHazard, string.Empty, AppResources.BtnOK);
                    NewHazard = "";
                    await LoadHazards();
                }
                
                IsBusy = false;
            }
        }

        async Task UpdateAll()
        {
            IsBusy = true;

            var success = true;

            foreach (var hazard in Hazards)
            {                
                if (hazard.IsSelected)
                {
                    // Save returns an int, and any nonzero value counts as success. The
                    // non-short-circuit & still processes the remaining hazards after one fails.
                    success = success &
                        await TryToSaveHazardToDataProvider(hazard) != 0;
                }
                else if(!hazard.IsSelected && hazard.TaskHazardId != 0)
                {
                    success = success &
                        await TryToDeleteHazardFromDataProvider(hazard);
                }
            }

            // After any failure the user stays on the page with their selections intact.
            if (!success)
            {
                await _DialogService.DisplayAlert(AppResources.TitleErrorUpdatingHazard, string.Empty, AppResources.BtnOK);
                IsBusy = false;
                return;
            }
            
            await Routing.GoBack();
            IsBusy = false;
        }

        void SetEditModeTo(bool editing)
        {
            IsEditing = editing;
        }

        async Task<List<TaskHazard>> TryToGetTaskHazardsFromDataProvider()
        {
            try { return await DataProvider.GetTaskHazards(TopicId, TaskId); }
            catch { return null; }
        }

        async Task<TopicTask> TryToGetTaskFromDataProvider()
        {
            try
            {
                var tasks = await DataProvider.GetTasks(TopicId);
                // First throws when no task matches TaskId, and the catch turns that into a null
                // CurrentTask, the same result as a provider failure.
                return tasks
                    .First(x => x.TaskId == TaskId);
            }
            catch
            {
                return null;
            }
        }

        async Task<int> TryToSaveNewHazardToDataProvider()
        {
            try { return await DataProvider.SaveNewHazard(NewHazard); }
            catch { return 0; }
        }

        async Task<int> TryToSaveHazardToDataProvider(TaskHazard hazard)
        {
            // An exception maps to 0, which UpdateAll counts as a failure.
            try { return await DataProvider.Save(TopicId, hazard); }
            catch { return 0; }
        }

        async Task<bool> TryToDeleteHazardFromDataProvider(TaskHazard hazard)
        {
            try { return await DataProvider.Delete(TopicId, hazard); }
            catch { return false; }
        }
    }
}
