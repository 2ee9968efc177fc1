/*
 * Shows the required trainings for a topic as a checklist and writes the checked state back
 * through the data provider. Each appearance reloads the list, checking entries that already have
 * a nonzero link id. Update then saves or deletes each entry and navigates back only on full
 * success. The checkbox color is chosen once, in the constructor, from a variables flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using System.Threading.Tasks;

namespace SafetyJSA.ViewModels.Training
{
    /// <summary>
    /// The navigation key "id" fills TopicId.
    /// </summary>
    [QueryProperty(nameof(TopicId), "id")]
    public class AddEditTrainingViewModel : BaseViewModel
    {
        public int TopicId { get; set; }        
        public CheckboxColor CheckboxColor { get; set; }
        public ObservableCollection<TopicTraining> Trainings { get; }
        public IAsyncRelayCommand UpdateCommand { get; }

        private readonly IVariables _Variables;
        private readonly IDialogService _DialogService;

        public AddEditTrainingViewModel(
            IRoutingService routing,
            IVariables variables)
            : base(routing, variables)
        {
            Trainings = new ObservableCollection<TopicTraining>();
            UpdateCommand = new AsyncRelayCommand(Update);

            // Both services come from the Splat locator, and the variables argument is only passed
            // to the base class.
            _Variables = Locator.Current.GetService<IVariables>();
            _DialogService = Locator.Current.GetService<IDialogService>();
            // The color is fixed at construction, so a later change to IsValvoToEHS does not
            // affect an existing instance.
            CheckboxColor = _Variables.IsValvoToEHS ? 
                CheckboxColor.EHS_Yellow : CheckboxColor.Gold;
        }
        public AddEditTrainingViewModel() : this(null, null)
        {
        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;
            await LoadTrainings();
            IsBusy = false;
        }

        async Task LoadTrainings()
        {
            // Clearing before the fetch means a failed or empty fetch leaves an empty list, not
            // stale entries.
            Trainings.Clear();

            var trainings = 
                await TryToGetTrainingFromDataProvider();

            if (trainings == null || trainings.Count == 0)
            {
                return;
            }

            trainings
                .ForEach(x => {
                    // A nonzero TopicReqTrainingId means the training is already required for the
                    // topic, so it starts checked.
                    x.IsSelected = x.TopicReqTrainingId != 0;
                    Trainings.Add(x);
                });
        }

        /// <summary>
        /// Checked items are saved even if already linked; unchecked items are deleted only when
        /// they had a link. On any failure the page stays open with an error.
        /// </summary>
        async Task Update()
        {           
            IsBusy = true;

            var success = true;
            foreach (var training in Trainings)
            {
                if (training.IsSelected)
                {
                    // The non-short-circuit & keeps saving and deleting the remaining entries
                    // after one call fails.
                    success = success & await TryToSaveToDataProvider(training);
                }
                else if(training.TopicReqTrainingId != 0)
                {
                    success = success & await TryToDeleteFromDataProvider(training);
                }
            }

            if (!success)
            {
                // Unlike the task pages, this alert has both a title and a message body.
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
                IsBusy = false;
                return;
            }
                        
            await Routing.GoBack();
            IsBusy = false;
        }

        async Task<bool> TryToDeleteFromDataProvider(TopicTraining t)
        {
            try { return await DataProvider.Delete(TopicId, t); }
            catch { return false; }
        }

        async Task<bool> TryToSaveToDataProvider(TopicTraining t)
        {
            try { return await DataProvider.Save(TopicId, t); }
            catch { return false; }
        }

        async Task<List<TopicTraining>> TryToGetTrainingFromDataProvider()
        {
            // An exception becomes null, which LoadTrainings treats as an empty list.
            try { return await DataProvider.GetTrainings(TopicId); }
            catch { return null; }
        }
    }
}
