/*
 * Lets the user attach chemicals to a topic and detach them. The topic id arrives as the "id"
 * query parameter. On appearing, the page loads two lists at the same time: the chemicals that can
 * be picked, filtered by the search terms, and the chemicals already on the topic. Adding or
 * deleting goes through the data provider and reloads the topic list on success. Every
 * data-provider failure is swallowed into null or false, so the page only shows empty lists or no
 * change. Choosing a chemical turns the Add command on or off through property-change
 * notification.
 */
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using Splat;

namespace SafetyJSA.ViewModels.Chemical
{
    [QueryProperty(nameof(TopicId), "id")]
    public class AddEditChemicalViewModel : BaseViewModel
    {
        #region Variables

        private readonly IDialogService _DialogService;

        private DropDownListItem _SelectedChemical;
        private string _SearchTerms;

        #endregion

        #region Properties

        public int TopicId { get; set; }

        /// <summary>
        /// These are the picker entries. Value holds the chemical id as a string, and
        /// DescriptionText holds its hazard.
        /// </summary>
        public ObservableCollection<DropDownListItem> Chemicals { get; }
        public DropDownListItem SelectedChemical
        {
            get { return _SelectedChemical; }
            set
            {
                SetProperty(ref _SelectedChemical, value);
            }
        }

        /// <summary>
        /// These are the chemicals already on the topic, and the list is rebuilt after each
        /// successful add or delete.
        /// </summary>
        public ObservableCollection<TopicChemical> TopicChemicals { get; }
        public string SearchTerms
        {
            get { return _SearchTerms; }
            set
            {
                SetProperty(ref _SearchTerms, value);
            }
        }

        /// <summary>
        /// Re-runs the chemical query with the current SearchTerms.
        /// </summary>
        public Command SearchChemicalsCommand { get; }
        public IAsyncRelayCommand AddCommand { get; }
        public IAsyncRelayCommand<TopicChemical> DeleteCommand { get; }

        #endregion

        #region Constructors

        public AddEditChemicalViewModel() : this(null, null, null) { }

        public AddEditChemicalViewModel(IRoutingService routing, IVariables variables, IDialogService dialogService) : base(routing, variables)
        {
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();

            Chemicals = new ObservableCollection<DropDownListItem>();
            TopicChemicals = new ObservableCollection<TopicChemical>();

            SearchChemicalsCommand = new Command(async () => await SearchChemicals());
            AddCommand = new AsyncRelayCommand(Add, CanAdd);
            DeleteCommand = new AsyncRelayCommand<TopicChemical>(Delete);
        }

        #endregion

        #region Functions

        /// <summary>
        /// Any change to SelectedChemical, whether from the UI or from Add clearing it,
        /// re-evaluates whether Add can run.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SelectedChemical))
            {
                CheckIfCommandsCanExecute();
            }
        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            // Both loads run at the same time, and IsBusy stays true until both have finished.
            await Task.WhenAll(LoadChemicals(), LoadTopicChemicals());

            IsBusy = false;
        }

        private bool CanAdd()
        {
            return SelectedChemical != null;
        }

        private async Task Add()
        {
            // This repeats the CanAdd guard for when the command is run without checking
            // CanExecute first.
            if (SelectedChemical == null)
            {
                return;
            }

            IsBusy = true;

            // The record is built from the picker entry, with the hazard text coming from its
            // DescriptionText.
            TopicChemical record = new TopicChemical()
            {
                ChemicalId = SelectedChemical.Value,
                Name = SelectedChemical.Text,
                Hazard = SelectedChemical.DescriptionText,
                TopicId = TopicId
            };

            bool result = await TryToSaveTopicChemicalToDataProvider(record);

            if (result)
            {
                // Clearing the selection turns Add off again through OnPropertyChanged. On failure
                // the selection is kept so the user can retry.
                SelectedChemical = null;
                await LoadTopicChemicals();
            }

            IsBusy = false;
        }

        private async Task Delete(TopicChemical chemical)
        {
            if (chemical == null)
            {
                return;
            }

            // Nothing is deleted unless the user confirms.
            bool result = await _DialogService.DisplayYesNoAlert(
                AppResources.TitleDeleteChemical,
                AppResources.MsgDeleteChemical, 
                AppResources.BtnDelete, 
                AppResources.BtnCancel);

            if (!result)
            {
                return;
            }

            IsBusy = true;

            result = await TryToDeleteTopicChemicalFromDataProvider(chemical);

            if (result)
            {
                await LoadTopicChemicals();
            }

            IsBusy = false;
        }

        private async Task LoadChemicals()
        {
            // The list is cleared before fetching, so a failed or empty query leaves no entries
            // rather than stale ones.
            Chemicals.Clear();

            List<Models.Chemical> records = await TryToGetChemicalsFromDataProvider();

            if (records == null || records.Count == 0)
            {
                return;
            }

            foreach (Models.Chemical thisRecord in records)
            {
                Chemicals.Add(new DropDownListItem()
                {
                    Text = thisRecord.Name,
                    Value = thisRecord.ChemicalId.ToString(),
                    DescriptionText = thisRecord.Hazard
                });
            }
        }

        private async Task LoadTopicChemicals()
        {
            // It is cleared first, as in LoadChemicals, so a failed fetch shows an empty list.
            TopicChemicals.Clear();

            List<Models.TopicChemical> records = await TryToGetTopicChemicalsFromDataProvider();

            if (records == null || records.Count == 0)
            {
                return;
            }

            foreach (Models.TopicChemical thisRecord in records)
            {
                // Ensure an empty record isn't added
                if (thisRecord.TopicChemicalId != 0)
                {
                    TopicChemicals.Add(thisRecord);
                }
            }
        }

        private async Task SearchChemicals()
        {
            IsBusy = true;

            await LoadChemicals();

            IsBusy = false;
        }

        private void CheckIfCommandsCanExecute()
        {
            // The notification is posted to the main thread, so the bound button updates on the UI
            // thread whatever thread changed the selection.
            MainThread.BeginInvokeOnMainThread(() => AddCommand.NotifyCanExecuteChanged());
        }

        private async Task<List<Models.Chemical>> TryToGetChemicalsFromDataProvider()
        {
            try
            {
                // A null search is sent as an empty string. The two-argument GetChemicals overload
                // returns the pickable chemicals.
                return await DataProvider.GetChemicals(TopicId, SearchTerms ?? string.Empty);
            }
            catch
            {
                return null;
            }
        }

        private async Task<List<Models.TopicChemical>> TryToGetTopicChemicalsFromDataProvider()
        {
            try
            {
                // The single-argument overload returns the chemicals already on this topic.
                return await DataProvider.GetChemicals(TopicId);
            }
            catch
            {
                return null;
            }
        }

        private async Task<bool> TryToDeleteTopicChemicalFromDataProvider(TopicChemical chemical)
        {
            try
            {
                return await DataProvider.Delete(TopicId, chemical);
            }
            catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveTopicChemicalToDataProvider(TopicChemical newRec)
        {
            try
            {
                return await DataProvider.Save(TopicId, newRec);
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
