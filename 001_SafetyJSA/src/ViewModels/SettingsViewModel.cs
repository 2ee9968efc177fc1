/*
 * Backs a settings page with three jobs: the bulk download of reference lists defined in the
 * Download part of this class, deleting every offline topic, and syncing one locally modified
 * topic by uploading it and downloading it again. It creates its own providers, a REST service
 * from the Splat locator and a SQLite database at the App path, and shares them with a
 * SynchronizingService and with a SelectOfflineJSAsViewModel that is created once and reused. On
 * appearing it lists the topics GetTopicsForSync returns and picks a header from IsOnline and
 * Variables.SelectedApp. SyncJsaCommand stays enabled only while a topic is selected, which
 * OnPropertyChanged keeps current.
 */
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Text;
using System.Runtime.CompilerServices;

namespace SafetyJSA.ViewModels
{
    public partial class SettingsViewModel : BaseViewModel
    {
        #region Private Variables

        private readonly IDialogService _DialogService;
        private readonly IDataProvider _Service;
        private readonly IDataProvider _Database;
        private readonly SynchronizingService _SyncService;
        /// <summary>
        /// Shared by all category downloads of one run and cleared at the start of each
        /// DownloadDatabases.
        /// </summary>
        private readonly StringBuilder _Log = new();

        /// <summary>
        /// Set through Log when a step fails; DisplayLog uses it to choose between the success
        /// title and the error log.
        /// </summary>
        private bool _DownloadError;
        private bool _IsDownloadTabSelected;
        private string _BusyMessage;
        private DropDownListItem _SelectedJSA;
        private string _HeaderImg;
        private bool _IsTitle;
        /// <summary>
        /// Created once in the constructor and passed to routing every time the selection page is
        /// opened.
        /// </summary>
        private SelectOfflineJSAsViewModel _SelectJSAsViewModel;
        #endregion

        #region Properties

        public bool IsDownloadTabSelected
        {
            get => _IsDownloadTabSelected;
            set => SetProperty(ref _IsDownloadTabSelected, value);
        }

        public string BusyMessage
        {
            get => _BusyMessage;
            set => SetProperty(ref _BusyMessage, value);
        }

        #endregion

        #region Commands

        public IAsyncRelayCommand DownloadDatabasesCommand { get; }

        public IAsyncRelayCommand DeleteTopicsCommand { get; }

        public IAsyncRelayCommand SelectJSAsForOfflineCommand { get; }

        #endregion

        #region Collections

        public ObservableCollection<DropDownListItem> JSAs { get; }

        #endregion

        #region DropDownList Items

        public DropDownListItem SelectedJSA
        {
            get => _SelectedJSA;
            set => SetProperty(ref _SelectedJSA, value);
        }

        public string HeaderImage
        {
            get => _HeaderImg;
            set => SetProperty(ref _HeaderImg, value);
        }

        public bool IsTitle
        {
            get => _IsTitle;
            set => SetProperty(ref _IsTitle, value);
        }

        #endregion

        #region Commands

        public IAsyncRelayCommand SyncJsaCommand { get; }

        #endregion

        #region Constructor

        public SettingsViewModel(IRoutingService routing, IVariables variables, IDialogService dialogService) : base(routing, variables)
        {
            // The parameterless constructor passes null, which falls back to the locator.
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
            _Service = Locator.Current.GetService<IRestService>();
            _Database = new SqliteDatabase(App.GetDatabaseFilePath());
            _SyncService = new SynchronizingService(_Database, _Service);
            _SyncService.Progress += (s, e) => BusyMessage = e.Message;
            JSAs = [];
            DownloadDatabasesCommand = new AsyncRelayCommand(DownloadDatabases);
            DeleteTopicsCommand = new AsyncRelayCommand(DeleteTopics);
            SelectJSAsForOfflineCommand = new AsyncRelayCommand(SelectJSAsForOffline);
            SyncJsaCommand = new AsyncRelayCommand(SyncJsa, CanSyncJsa);
            // The child receives the same _Service and _Database, so topics it downloads land in
            // the database this page lists from.
            _SelectJSAsViewModel = new SelectOfflineJSAsViewModel(Routing, Variables, _Service, _Database, _DialogService);
        }

        /// <summary>
        /// Chains with routing, variables and dialog service all null.
        /// </summary>
        public SettingsViewModel() : this(null, null, null)
        {
        }

        #endregion

        #region Private Methods

        protected override async Task OnPageAppearing()
        {
            BusyMessage = AppResources.BusyMessagePleaseWait;
            IsBusy = true;
            await LoadJSAs();
            // With SelectedApp 1 no title is shown and HeaderImage is left unchanged; otherwise
            // the title shows the normal logo when online and the red variant when offline.
            if (IsOnline)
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

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            // Any change of SelectedJSA, including resetting it to null after a delete or sync,
            // re-evaluates CanSyncJsa.
            if (propertyName == nameof(SelectedJSA))
                SyncJsaCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// When the active provider supports offline use, the download tab is selected and the user
        /// is told to download the offline databases; async void, so the caller does not wait for
        /// the alert.
        /// </summary>
        protected override async void OnDataProviderChanged()
        {
            if (DataProvider.SupportsOfflineUse)
            {
                IsDownloadTabSelected = true;
                await _DialogService.DisplayAlert(AppResources.TitleAlert, AppResources.TitleDownloadOfflineDatabases, AppResources.BtnOK);
            }
        }

        private async Task LoadJSAs()
        {
            JSAs.Clear();
            var jsas = await TryToGetAllModifiedJSAsFromDatabase();

            if (jsas == null || jsas.Count == 0)
                return;

            jsas.ForEach(x => JSAs.Add(new DropDownListItem
            {
                Value = x.TopicId.ToString(),
                Text = x.Name,
                Color = Color.FromArgb("#ffffff")
            }));
        }

        private async Task DeleteTopics()
        {
            var answer = await _DialogService.DisplayYesNoAlert(AppResources.TitleDeleteAllOfflineJSAs, AppResources.DeleteAllOfflineJSAsConfirmMsg, AppResources.BtnDeleteAll, AppResources.BtnCancel);

            if (!answer)
                return;

            BusyMessage = AppResources.BusyMessageDeleting;
            IsBusy = true;

            // The list is reloaded and the selection cleared whether or not the delete succeeded;
            // only success shows a confirmation.
            var success = await TryToDeleteAllJSAsFromDatabase();

            await LoadJSAs();
            SelectedJSA = null;
            if (success)
            {
                await _DialogService.DisplayAlert(AppResources.OfflineJSAsDeletedMsg, string.Empty, AppResources.BtnOK);
            }

            IsBusy = false;
        }

        private async Task DownloadDatabases()
        {
            IsBusy = true;

            _Log.Clear();
            _DownloadError = false;

            // All seven categories run concurrently; their service and database calls turn
            // exceptions into null or false, so a failed category is logged rather than ending the
            // run.
            await Task.WhenAll(DownloadHazards(), DownloadControls(), DownloadPPE(), DownloadTraining(), DownloadChemicals(), DownloadUserGroups(), DownloadUsers());

            // Passing false leaves any error flag raised by the categories in place.
            Log(AppResources.LogDownloadComplete, false);

            await DisplayLog();

            IsBusy = false;
        }

        private bool CanSyncJsa()
        {
            return SelectedJSA != null;
        }

        private async Task SyncJsa()
        {
            IsBusy = true;

            BusyMessage = AppResources.BusyMessageSyncingJSA;

            try
            {
                // The id UploadJSA returns, not the selected Value, is used for the delete and
                // download that follow; a non-numeric Value throws inside the try and shows the
                // error alert.
                var topicId = await _SyncService.UploadJSA(int.Parse(SelectedJSA.Value));

                // Removing the local copy first lets DownloadJSA store a fresh one in its place.
                await _Database.Delete(topicId);

                await _SyncService.DownloadJSA(topicId);
            }
            catch (Exception)
            {
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
                IsBusy = false;
                return;
            }

            await LoadJSAs();

            SelectedJSA = null;

            IsBusy = false;
            // Restores the default text that OnPageAppearing also sets.
            BusyMessage = AppResources.BusyMessagePleaseWait;

            await _DialogService.DisplayAlert(AppResources.TitleSyncComplete, AppResources.SyncCompleteMsg, AppResources.BtnOK);
        }

        private Task SelectJSAsForOffline()
        {
            // Passes the single child view model created in the constructor, so each visit reuses
            // the same instance.
            return Routing.SelectOfflineJSAs(_SelectJSAsViewModel);
        }

        #endregion
    }
}
