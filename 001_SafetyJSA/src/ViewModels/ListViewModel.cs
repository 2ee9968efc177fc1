/*
 * Shows the searchable list of topics and routes to editing or creation. Records reload on each
 * appearance and on Search, using the current SearchTerms. They come from the default data
 * provider when SelectedApp is 0 and from the observable's current provider otherwise. A
 * selection, set directly or through SetSelectedRecordCommand, is caught in OnPropertyChanged and
 * navigates to the edit page with the topic id. CreateNew sends free accounts straight to a
 * Standard JSA and lets everyone else pick a source.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using SafetyJSA.Models;
using SafetyJSA.Services;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Quararel.Maui.Services;

namespace SafetyJSA.ViewModels
{
    public class ListViewModel : BaseViewModel
    {
        private readonly IDialogService _DialogService;

        /// <summary>
        /// Cleared and refilled by each LoadRecords call.
        /// </summary>
        public ObservableCollection<Topic> Records { get; }

        private Topic _SelectedRecord;
        public Topic SelectedRecord
        {
            get => _SelectedRecord;
            set => SetProperty(ref _SelectedRecord, value);
        }

        private string _SearchTerms;
        public string SearchTerms
        {
            get => _SearchTerms;
            set => SetProperty(ref _SearchTerms, value);
        }

        private bool _ShowKey;
        public bool ShowKey
        {
            get => _ShowKey;
            set => SetProperty(ref _ShowKey, value);
        }

        private bool _ShowStatus;
        public bool ShowStatus
        {
            get => _ShowStatus;
            set => SetProperty(ref _ShowStatus, value);
        }

        private string _HeaderImg;
        public string HeaderImage
        {
            get => _HeaderImg;
            set => SetProperty(ref _HeaderImg, value);
        }

        private bool _IsTitle;
        public bool IsTitle
        {
            get => _IsTitle;
            set => SetProperty(ref _IsTitle, value);
        }

        public ICommand SetSelectedRecordCommand { get; }
        public IAsyncRelayCommand SearchCommand { get; }
        public IAsyncRelayCommand CreateNewCommand { get; }

        public ListViewModel(IRoutingService routing, IVariables variables, IDialogService dialogService) : base(routing, variables)
        {
            Records = new ObservableCollection<Topic>();

            SetSelectedRecordCommand = new Command(SetSelectedRecord);
            SearchCommand = new AsyncRelayCommand(Search);
            CreateNewCommand = new AsyncRelayCommand(CreateNew);
            _DialogService = dialogService ?? Splat.Locator.Current.GetService<IDialogService>();

            // The approval key appears only when approvals are required ("Y") and the level is not
            // "F"; status is shown either way.
            if (Variables.RequireApprovals == "Y" && Variables.ApprovalLevel != "F")
            {
                ShowKey = true;
                ShowStatus = true;
            }
            else
            {
                ShowKey = false;
                ShowStatus = true;
            }
        }

        // For designer
        public ListViewModel()
            : this(null, null, null)
        { }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;
            await LoadRecords();
            // App 1 never shows the title. Other apps show the logo, which switches to the red
            // variant whenever the status is not "online".
            if (Variables.OnlineStatus == "online")
            {
                if (Variables.SelectedApp == 1)
                    IsTitle = false;
                else
                {
                    HeaderImage = "safety_reports_logo.png";
                    IsTitle = true;
                }
            }
            else
            {
                if (Variables.SelectedApp == 1)
                    IsTitle = false;
                else
                {
                    HeaderImage = "safety_reports_logo_red.png";
                    IsTitle = true;
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// Async void so that it can await navigation. Every SelectedRecord change starts a
        /// navigation attempt, and EditSelectedRecord ignores a null value.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SelectedRecord))
                await EditSelectedRecord();
        }

        private async Task LoadRecords()
        {
            // The list is cleared first, so a failed or empty fetch leaves it empty.
            Records.Clear();

            var items = await TryToGetTopics();
            if (items == null || items.Count == 0)
                return;

            items.ForEach(x => Records.Add(x));
        }

        private void SetSelectedRecord(object parameter)
        {
            // Parameters that are not a Topic are ignored.
            if (parameter is not Topic topic)
                return;

            SelectedRecord = topic;
        }

        private async Task Search()
        {
            IsBusy = true;
            await LoadRecords();
            IsBusy = false;
        }

        private async Task CreateNew()
        {
            if (Variables.IsFreeAccount)
                await Routing.NavigateTo($"createnew?source=Standard");            
            else
            {
                // The choice comes back as a localized button label and is mapped to the fixed
                // source text used in the route. For example, picking the JSA bank label navigates
                // to "createnew?source=JSA Bank".
                var result = await _DialogService.DisplayMultipleChoiceAlert(LocalizationResources.AppResources.TitleCreateStandardJSA, LocalizationResources.AppResources.BtnCancel, null, LocalizationResources.AppResources.JSASourceStandard, LocalizationResources.AppResources.JSASourceJSABank);
                if (result == LocalizationResources.AppResources.BtnCancel)
                    return;
                if (result == LocalizationResources.AppResources.JSASourceStandard)
                    result = "Standard";
                else if (result == LocalizationResources.AppResources.JSASourceJSABank)
                    result = "JSA Bank";
                await Routing.NavigateTo($"createnew?source={result}");
            }            
        }

        private async Task EditSelectedRecord()
        {
            if (SelectedRecord == null)
                return;

            IsBusy = true;
            // "isnew=false" makes the edit page treat the topic as existing and expand its details
            // on the first load.
            await Routing.NavigateTo($"edit?id={SelectedRecord.TopicId}&isnew=false");
            IsBusy = false;
        }

        private async Task<List<Topic>> TryToGetTopics()
        {
            try
            {
                if (Variables.SelectedApp == 0)
                    return await DataProvider.GetTopics(SearchTerms, 1);
                else
                {
                    var _DataProviderObservable = Splat.Locator.Current.GetService<IDataProviderObservable>();
                    return await _DataProviderObservable.CurrentDataProvider.GetTopics(SearchTerms, 1);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
