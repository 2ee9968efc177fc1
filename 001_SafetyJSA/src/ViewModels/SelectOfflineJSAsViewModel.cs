/*
 * Lets the user pick topics from two lists read from _Service, a plain list and a bank list
 * filtered by the chosen bank group, and download the picked ones into _Database. On appearing it
 * loads the plain list and the bank groups in parallel, then the bank list for the current group,
 * and any later change of SelectedBankGroup reloads that bank list. Adding an item to either
 * selection collection checks whether the topic is already stored locally and asks before
 * downloading it again. Each download deletes the local copy and fetches a new one through a
 * SynchronizingService whose progress messages feed BusyMessage.
 */
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace SafetyJSA.ViewModels
{
    public class SelectOfflineJSAsViewModel : BaseViewModel
    {
        #region Private Variables

        /// <summary>
        /// Source the three lists are read from; _Database is where downloads are written and where
        /// existing topics are looked up.
        /// </summary>
        private readonly IDataProvider _Service;
        private readonly IDataProvider _Database;
        /// <summary>
        /// Built in the constructor over the same two providers, so DownloadJSA writes into
        /// _Database.
        /// </summary>
        private readonly SynchronizingService _SyncService;
        private readonly IDialogService _DialogService;
        private readonly IVariables _Variables;
        private string _BusyMessage;
        private DropDownListItem _SelectedBankGroup;

        #endregion

        #region Properties

        public string BusyMessage
        {
            get => _BusyMessage;
            set => SetProperty(ref _BusyMessage, value);
        }

        public ObservableCollection<CheckboxListItem> JSAs { get; }

        /// <summary>
        /// Its changes only drive the re-download prompt and the command state; DownloadSelected
        /// itself reads IsChecked on the items of JSAs and BankJSAs.
        /// </summary>
        public ObservableCollection<object> SelectedJSAs { get; set; }

        public ObservableCollection<CheckboxListItem> BankJSAs { get; }

        public ObservableCollection<object> SelectedBankJSAs { get; set; }

        public ObservableCollection<DropDownListItem> BankGroups { get; }

        public DropDownListItem SelectedBankGroup
        {
            get => _SelectedBankGroup;
            set => SetProperty(ref _SelectedBankGroup, value);
        }

        #endregion

        #region Commands

        public IAsyncRelayCommand DownloadSelectedCommand { get; }

        #endregion

        #region Constructor

        public SelectOfflineJSAsViewModel(IRoutingService routing, IVariables variables, IDataProvider service,
            IDataProvider database, IDialogService dialogService) : base(routing, variables)
        {
            // Taken from the Splat locator rather than from the variables parameter; it is read
            // only for the checkbox color.
            _Variables = Locator.Current.GetService<IVariables>();
            _Service = service;
            _Database = database;
            _DialogService = dialogService;
            _SyncService = new SynchronizingService(_Database, _Service);
            _SyncService.Progress += (s, e) => BusyMessage = e.Message;
            JSAs = [];
            SelectedJSAs = [];
            SelectedJSAs.CollectionChanged += SelectedJSAs_CollectionChanged;
            BankJSAs = [];
            SelectedBankJSAs = [];
            // Both selection collections share one handler, so the prompt and the command refresh
            // behave the same for either list.
            SelectedBankJSAs.CollectionChanged += SelectedJSAs_CollectionChanged;
            BankGroups = [];
            // CanDownloadSelected decides the enabled state, and it is re-evaluated only when
            // NotifyCanExecuteChanged is called from the selection handler.
            DownloadSelectedCommand = new AsyncRelayCommand(DownloadSelected, CanDownloadSelected);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Being async void, the event returns at the first await and the prompts follow one at a
        /// time, one for each added item that already exists locally; Remove and Reset actions,
        /// including those raised by Clear during a reload, skip straight to the command refresh.
        /// </summary>
        private async void SelectedJSAs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (CheckboxListItem item in e.NewItems)
                {
                    var alreadyDownloaded = await IsAlreadyDownloaded(item);
                    if (alreadyDownloaded)
                    {
                        var doDownload = await _DialogService.DisplayYesNoAlert(AppResources.TitleAlreadyDownloaded,
                            $"{AppResources.MsgThe} '{item.Label}' {AppResources.MsgAlreadyDownloaded}", "Yes", "No");

                        if (!doDownload)
                        {
                            // Clearing the checked flag keeps this topic out of DownloadSelected,
                            // which filters on IsChecked.
                            item.IsChecked = false;
                        }
                    }
                }
            }

            // Runs after the awaited prompts, so it is dispatched to the main thread, where the
            // bound command's state change is raised.
            MainThread.BeginInvokeOnMainThread(() => DownloadSelectedCommand.NotifyCanExecuteChanged());
        }

        /// <summary>
        /// The reload is not awaited by the setter, so quick group changes can overlap;
        /// LoadBankJSAs drops results for a group that is no longer selected.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SelectedBankGroup))
                await LoadBankJSAs();
        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;
            // The plain list and the groups do not depend on each other; the bank list follows and
            // uses whatever SelectedBankGroup holds then.
            await Task.WhenAll(LoadJSAs(), LoadBankGroups());
            await LoadBankJSAs();
            IsBusy = false;
        }

        private bool CanDownloadSelected()
        {
            return SelectedJSAs.Count > 0 || SelectedBankJSAs.Count > 0;
        }

        private async Task DownloadSelected()
        {
            var doDownload = await _DialogService.DisplayYesNoAlert(AppResources.TitleConfirmDownloadJSAs,
                AppResources.MsgConfirmDownloadJSAs, AppResources.BtnDownload, AppResources.BtnCancel);
            if (!doDownload)
                return;

            IsBusy = true;

            // This query is deferred and only runs inside the foreach below, so a non-numeric
            // Value makes int.Parse throw inside the try and shows the error alert.
            var selectedIds = JSAs
                .Where(x => x.IsChecked)
                .Select(x => int.Parse(x.Value));
            // Union drops duplicates: checked ids 5 and 7 in JSAs and 7 and 9 in BankJSAs give 5,
            // 7, 9, so a topic checked in both lists is downloaded once.
            selectedIds = selectedIds.Union(BankJSAs
                .Where(x => x.IsChecked)
                .Select(x => int.Parse(x.Value)));

            try
            {
                foreach (var id in selectedIds)
                {
                    // Deleting first lets the download replace the local copy; if a download
                    // throws, topics handled before it stay replaced and the failing one stays
                    // deleted.
                    await _Database.Delete(id);
                    await _SyncService.DownloadJSA(id);
                }
            }
            catch (Exception)
            {
                // Any failure stops the loop and keeps the user on this page.
                await _DialogService.DisplayAlert(AppResources.TitleErrorDownloading, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
                IsBusy = false;
                return;
            }

            // Navigation back and the toast happen only after every selected topic has downloaded.
            await Routing.GoBack();
            await _DialogService.DisplayToast(AppResources.MsgDownloadComplete);
            IsBusy = false;
        }

        private async Task<bool> IsAlreadyDownloaded(CheckboxListItem item)
        {
            var jsaId = int.Parse(item.Value);
            var topic = await _Database.GetTopic(jsaId);
            // A topic found in the local database counts as already downloaded.
            return topic != null;
        }

        private async Task LoadJSAs()
        {
            JSAs.Clear();
            // Clear raises a Reset on the selection, which the handler answers only by refreshing
            // the command.
            SelectedJSAs.Clear();

            var jsas = await TryToGetJSAsFromService();
            if (jsas == null || jsas.Count == 0)
                return;

            jsas.ForEach(x => JSAs.Add(new CheckboxListItem
            {
                Label = x.Name,
                Value = x.TopicId.ToString(),
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Red : CheckboxColor.Blue
            }));
        }

        private async Task LoadBankGroups()
        {
            BankGroups.Clear();

            var groups = await TryToGetBankGroupsFromService();
            if (groups == null || groups.Count == 0)
                return;

            groups.ForEach(x => BankGroups.Add(new DropDownListItem
            {
                Value = x.GroupId.ToString(),
                Text = x.Name
            }));
        }

        private async Task LoadBankJSAs()
        {
            BankJSAs.Clear();
            SelectedBankJSAs.Clear();

            // With no group selected, "0" is sent as the group filter. A load whose group is no
            // longer the selected one leaves the list to the load of the new group.
            var group = SelectedBankGroup;
            // The group is captured before the await so the check below compares against the value
            // the request was made for.
            var jsas = await TryToGetBanksFromService(group?.Value ?? "0");
            if (jsas == null || jsas.Count == 0 || group != SelectedBankGroup)
                return;

            jsas.ForEach(x => BankJSAs.Add(new CheckboxListItem
            {
                Value = x.TopicId.ToString(),
                Label = x.Name,
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Red : CheckboxColor.Blue
            }));
        }

        /// <summary>
        /// Any service failure yields null, which the load methods treat as an empty list.
        /// </summary>
        private async Task<List<Topic>> TryToGetJSAsFromService()
        {
            try
            {
                return await _Service.GetTopics(string.Empty, 1);
            } catch
            {
                return null;
            }
        }

        private async Task<List<BankGroup>> TryToGetBankGroupsFromService()
        {
            try
            {
                return await _Service.GetBankGroups();
            } catch
            {
                return null;
            }
        }

        /// <summary>
        /// Receives the selected group's Value, or "0" when no group is selected.
        /// </summary>
        private async Task<List<Topic>> TryToGetBanksFromService(string groupId)
        {
            try
            {
                return await _Service.GetBanks(string.Empty, groupId);
            } catch
            {
                return null;
            }
        }
        #endregion
    }
}
