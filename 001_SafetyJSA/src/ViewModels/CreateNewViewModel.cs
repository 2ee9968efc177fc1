/*
 * View model for starting a new topic, with two paths chosen by the "source" query value.
 * "Standard" opens the edit form at once. "JSA Bank" lists bank groups, then the banks of the
 * chosen group, then copies the chosen bank's fields and sections into the form. SetState decides
 * which of the three panels is visible. Picking a group or a bank is caught in the
 * OnPropertyChanged override, and the back button steps back through the panels before it leaves
 * the page. SaveNew checks the name, builds a Topic from the form, saves it through DataProvider
 * and opens the edit page for the new id. Each DataProvider call is wrapped so that an exception
 * becomes 0 or null.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Text;

namespace SafetyJSA.ViewModels
{
    /// <summary>
    /// Fills Source from the "source" query parameter; only "Standard" and "JSA Bank" are handled,
    /// and any other value leaves all three panel flags false.
    /// </summary>
    [QueryProperty(nameof(Source), "source")]
    public class CreateNewViewModel : BaseViewModel
    {
        /// <summary>
        /// The three panels shown one at a time; Editing is the enum default, so _CurrentState
        /// holds it until SetState first runs.
        /// </summary>
        enum CreateNewState
        {
            Editing,
            ChooseBankGroup,
            ChooseBank
        }
        

        CreateNewState _CurrentState;
        /// <summary>
        /// Resolved from the Splat locator in the constructor, apart from the variables argument
        /// passed to the base.
        /// </summary>
        readonly IVariables _Variables;
        private readonly IDialogService _DialogService;

        public string? Source { get; set; }

        // is it editing or changing?
        bool _IsEditing;
        /// <summary>
        /// Bound panel flags; SetState leaves exactly one of IsEditing, IsBankGroupsShown and
        /// IsBanksShown true.
        /// </summary>
        public bool IsEditing
        {
            get { return _IsEditing; }
            set { SetProperty(ref _IsEditing, value); }
        }

        // When "change contractor/job", is it showing bank groups
        bool _IsBankGroupsShown;
        public bool IsBankGroupsShown
        {
            get { return _IsBankGroupsShown; }
            set { SetProperty(ref _IsBankGroupsShown, value); }
        }

        // When "change contractor/job", is it showing banks
        bool _IsBanksShown;
        public bool IsBanksShown
        {
            get { return _IsBanksShown; }
            set { SetProperty(ref _IsBanksShown, value); }
        }


        #region Properties

        string _Name;
        public string Name
        {
            get { return _Name; }
            set { SetProperty(ref _Name, value); }
        }

        string _Number;
        public string Number
        {
            get { return _Number; }
            set { SetProperty(ref _Number, value); }
        }

        string _Division;
        public string Division
        {
            get { return _Division; }
            set { SetProperty(ref _Division, value); }
        }

        string _Project;
        public string Project
        {
            get { return _Project; }
            set { SetProperty(ref _Project, value); }
        }

        string _Location;
        public string Location
        {
            get { return _Location; }
            set { SetProperty(ref _Location, value); }
        }

        string _Author;
        public string Author
        {
            get { return _Author; }
            set { SetProperty(ref _Author, value); }
        }

        string _ChangeDate;
        public string ChangeDate
        {
            get { return _ChangeDate; }
            set { SetProperty(ref _ChangeDate, value); }
        }

        string _Company;
        public string Company
        {
            get { return _Company; }
            set { SetProperty(ref _Company, value); }
        }

        /// <summary>
        /// Each option's Value is a section id written as an integer string, which OnBankSelected
        /// and SaveNew read back with int.Parse.
        /// </summary>
        public ObservableCollection<CheckboxListItem> SectionOptions { get; }
        public ObservableCollection<BankGroup> BankGroups { get; }

        BankGroup _SelectedBankGroup;
        public BankGroup SelectedBankGroup
        {
            get { return _SelectedBankGroup; }
            set 
            { 
                SetProperty(ref _SelectedBankGroup, value); 
            }
        }

        /// <summary>
        /// Read only when LoadBanks runs; changing it does not reload the bank list by itself.
        /// </summary>
        string _BankSearchTerms;
        public string BankSearchTerms
        {
            get { return _BankSearchTerms; }
            set 
            { 
                SetProperty(ref _BankSearchTerms, value); 
            }
        }

        public ObservableCollection<Topic> Banks { get; }

        Topic _SelectedBank;
        public Topic SelectedBank
        {
            get { return _SelectedBank; }
            set 
            { 
                SetProperty(ref _SelectedBank, value);
            }
        }
        #endregion

        public IAsyncRelayCommand SaveNewCommand { get; }

        public CreateNewViewModel(IRoutingService routing,
            IVariables variables,
            IDialogService dialogService) : base(routing, variables)
        {
            _Variables = Splat.Locator.Current.GetService<IVariables>();

            SectionOptions = new ObservableCollection<CheckboxListItem>();
            BankGroups = new ObservableCollection<BankGroup>();
            Banks = new ObservableCollection<Topic>();

            // LoadSectionOptions reads _Variables, so it must run after _Variables is assigned.
            LoadSectionOptions();

            SaveNewCommand = new AsyncRelayCommand(SaveNew);

            _DialogService = dialogService ?? Splat.Locator.Current.GetService<IDialogService>();
        }

        /// <summary>
        /// Passing nulls makes the base and this constructor fall back to services from the Splat
        /// locator.
        /// </summary>
        public CreateNewViewModel() : this(null, null, null)
        {
        }

        #region Overrides
        /// <summary>
        /// After raising the event, a new SelectedBankGroup loads that group's banks and a new
        /// SelectedBank fills the form. Because SetProperty raises only on change, picking the same
        /// item again triggers nothing, and setting null returns early in the handlers.
        /// </summary>
        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SelectedBankGroup))
            {
                await OnBankGroupSelected();
            }
            if (propertyName == nameof(SelectedBank))
            {
                await OnBankSelected();
            }
        }

        /// <summary>
        /// Does not call the base, so advertisements are not loaded for this page.
        /// </summary>
        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            if (Source == "Standard")
            {
                CreateNewStandard();
            }

            if (Source == "JSA Bank")
            {
                await CreateNewFromBank();
            }

            IsBusy = false;
        }

        /// <summary>
        /// Back from the bank list goes to the group list when groups exist; back from the form
        /// goes to the bank list on the bank path. Every other case, including the group list and a
        /// bank list with no groups, falls to the base, which navigates only for a
        /// BackNavigationSource.
        /// </summary>
        protected override Task OnBackButton(object source)
        {
            if (_CurrentState == CreateNewState.ChooseBank &&
                BankGroups.Count > 0)
            {
                // Display bank groups instead
                SetState(CreateNewState.ChooseBankGroup);
                return Task.CompletedTask;
            }
            else if (_CurrentState == CreateNewState.Editing &&
                Source == "JSA Bank")
            {
                // Display banks instead
                SetState(CreateNewState.ChooseBank);
                return Task.CompletedTask;
            }

            return base.OnBackButton(source);
        }
        #endregion

        void CreateNewStandard()
        {
            SetState(CreateNewState.Editing);
        }

        /// <summary>
        /// With no groups, banks load with group id "0" and the bank list opens directly; otherwise
        /// the group list opens.
        /// </summary>
        async Task CreateNewFromBank()
        {
            // Start loading bank groups
            await LoadBankGroups();

            if (BankGroups.Count == 0)
            {
                // Load banks too
                await LoadBanks();

                if (Banks.Count == 0)
                {
                    // With no banks at all, an alert is shown and navigation goes back; SetState
                    // still runs afterwards.
                    await _DialogService.DisplayAlert(AppResources.TitleDownloadJSABank, string.Empty, AppResources.BtnOK);
                    await Routing.GoBack();
                }

                SetState(CreateNewState.ChooseBank);
            }
            else
            {
                SetState(CreateNewState.ChooseBankGroup);
            }
        }

        /// <summary>
        /// LoadBanks reads SelectedBankGroup's GroupId, so the group must already be stored, which
        /// it is, since this runs from the property change.
        /// </summary>
        async Task OnBankGroupSelected()
        {
            if(SelectedBankGroup == null)
            {
                return;
            }
            IsBusy = true;
            await LoadBanks();
            SetState(CreateNewState.ChooseBank);
            IsBusy = false;
        }

        async Task OnBankSelected()
        {
            if (SelectedBank == null)
            {
                return;
            }
            IsBusy = true;
            // Loads the full topic by SelectedBank.TopicId; on failure the bank list stays shown
            // and the form is left unchanged.
            var theBank = await TryToGetTopicFromDataProvider();
            if (theBank == null)
            {
                IsBusy = false;
                return;
            }
            Name = theBank.Name;
            Number = theBank.Number;
            Division = theBank.Division;
            Project = theBank.Project;
            Location = theBank.Location;

            foreach (var section in SectionOptions)
            {
                // Each option is checked only when the bank has its id; for example, a bank
                // holding only Header and Photos checks those two and unchecks the other four.
                section.IsChecked = theBank.Sections.Any(x => x.SectionId == int.Parse(section.Value));
            }

            // Return to editing page
            SetState(CreateNewState.Editing);
            IsBusy = false;
        }

        #region NewJSA
        /// <summary>
        /// Only Name is required; a null, empty or whitespace-only name adds one line to the
        /// message.
        /// </summary>
        string GetValidationErrors()
        {
            StringBuilder sb = new StringBuilder();
            if(string.IsNullOrWhiteSpace(Name))
            {
                sb.AppendLine(AppResources.ValidateJSAName);
            }
            return sb.ToString();
        }

        async Task SaveNew()
        {
            var errors = GetValidationErrors();
            if(!string.IsNullOrWhiteSpace(errors))
            {
                // A failed check reports errors and returns before any save or navigation.
                IsBusy = false;
                await _DialogService.DisplayAlert(AppResources.TitleAlert, errors, AppResources.BtnOK);
                return;
            }

            IsBusy = true;
            // Stays 0 for the standard path or when no bank is selected; it is passed to Save with
            // the new topic.
            var bank_topic_id = 0;
            if (Source == "JSA Bank" && SelectedBank != null)
            {
                bank_topic_id = SelectedBank.TopicId;
            }

            // Create the new topic
            var new_topic = new Topic
            {
                Name = Name,
                Number = Number,
                Division = Division,
                Project = Project, 
                Location = Location,
                Sections = new List<TopicSection>()
            };

            // Blanks being null can cause issues
            if (new_topic.Number == null) new_topic.Number = "";
            if (new_topic.Division == null) new_topic.Division = "";
            if (new_topic.Project == null) new_topic.Project = "";
            if (new_topic.Location == null) new_topic.Location = "";

            // Checked sections are added in SectionOptions order. Tasks is not among the
            // options, so appending it below cannot duplicate it.
            foreach (var checked_section in SectionOptions.Where(x => x.IsChecked))
            {
                new_topic.Sections.Add(new TopicSection
                {
                    SectionId = int.Parse(checked_section.Value),
                    ForcePageBreak = "N"
                });
            }

            // Sections that are always included
            new_topic.Sections.Add(new TopicSection
            {
                SectionId = (int)Sections.Tasks,
                ForcePageBreak = "N"
            });

            // The id returned by Save is the id used in the edit route.
            var new_topic_id = await TryToSaveToDataProvider(bank_topic_id, new_topic);

            // 0 is the failure value from TryToSaveToDataProvider: the page stays open with an
            // error. The "../" prefix leaves this page before opening edit, so back from edit does
            // not return here.
            if (new_topic_id != 0)
            {
                // Navigate to edit page for the new topic
                await Routing.NavigateTo($"../edit?id={new_topic_id}&isnew=true");
            }
            else
            {
                // The failure alert is followed by clearing IsBusy, so the page is usable again.
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
            }

            // When we return we should be not busy anymore!
            IsBusy = false;
        }
        #endregion

        async Task LoadBankGroups()
        {
            // Clearing first keeps reloads from duplicating groups; a null or empty result leaves
            // the list empty, which CreateNewFromBank treats as having no groups.
            BankGroups.Clear();
            var groups = await TryToGetBankGroupsFromDataProvider();
            if (groups == null || groups.Count == 0)
            {
                return;
            }

            foreach (var group in groups)
            {
                // Only a group named exactly "All JSAs" gets the localized label; other names are
                // kept as given.
                if (group.Name == "All JSAs")
                {
                    group.Name = AppResources.OptionAllJSAs;
                }
                BankGroups.Add(group);
            }
        }

        async Task LoadBanks()
        {
            Banks.Clear();
            var searchTerms = BankSearchTerms ?? string.Empty;
            // "0" is sent as the group id when no group is selected, as on the path with no
            // groups.
            var groupId = SelectedBankGroup == null ? "0" : SelectedBankGroup.GroupId;
            var banks = await TryToGetBanksFromDataProvider(searchTerms, groupId);
            if (banks == null || banks.Count == 0)
            {
                return;
            }
            // A null or empty result leaves Banks cleared, so an earlier list never lingers.
            banks.ForEach(x => Banks.Add(x));
        }

        void LoadSectionOptions()
        {
            // The guard keeps the six options from being added twice.
            if (SectionOptions.Count > 0)
            {
                return;
            }

            // Options are added in a fixed order, which is the order checked sections are saved;
            // each is green when IsValvoToEHS is set, otherwise blue.
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.Header.GetIntString(),
                Label = AppResources.LblIncludeHeader
            });
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.TrainingPPE.GetIntString(),
                Label = AppResources.LblIncludeTrainingPPE
            });
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.Chemical.GetIntString(),
                Label = AppResources.LblIncludeChemical
            });
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.Photos.GetIntString(),
                Label = AppResources.LblIncludePhotos
            }); 
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.Attendees.GetIntString(),
                Label = AppResources.LblIncludeAttendees
            });
            SectionOptions.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Green : CheckboxColor.Blue,
                Value = Sections.Footer.GetIntString(),
                Label = AppResources.LblIncludeFooter
            });
        }

        void SetState(CreateNewState state)
        {
            // Clearing all three flags before setting one keeps two panels from showing at once.
            IsEditing = false;
            IsBankGroupsShown = false;
            IsBanksShown = false;

            switch (state)
            {
                case CreateNewState.Editing:
                    IsEditing = true;
                    break;

                case CreateNewState.ChooseBankGroup:
                    IsBankGroupsShown = true;
                    break;

                case CreateNewState.ChooseBank:
                    IsBanksShown = true;
                    break;
            }

            // Stored after the flags, so OnBackButton always reads the panel that is now showing.
            _CurrentState = state;
        }

        #region Handling Exceptions from Data Provider calls
        /// <summary>
        /// Turns any exception from Save into 0, which SaveNew treats as failure.
        /// </summary>
        async Task<int> TryToSaveToDataProvider(int bankTopicId, Topic newTopic)
        {
            try
            {
                var result = await DataProvider.Save(newTopic, bankTopicId);
                return result;
            }
            catch(Exception ex)
            {
            }
            return 0;
        }

        /// <summary>
        /// Returns null on any exception, which LoadBankGroups handles like an empty result.
        /// </summary>
        async Task<List<BankGroup>?> TryToGetBankGroupsFromDataProvider()
        {
            try
            {
                return await DataProvider.GetBankGroups();
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns null on any exception, which LoadBanks handles like an empty result.
        /// </summary>
        async Task<List<Topic>?> TryToGetBanksFromDataProvider(string search, string groupId)
        {
            try
            {
                return await DataProvider.GetBanks(search, groupId);
            }
            catch (Exception ex)
            {
            }
            return null;
        }


        async Task<Topic?> TryToGetTopicFromDataProvider()
        {
            try
            {
                // SelectedBank is non-null here, since OnBankSelected returns early when it is
                // null.
                return await DataProvider.GetTopic(SelectedBank.TopicId);
            }
            catch(Exception ex)
            {
            }
            return null;
        }
        #endregion
    }
}
