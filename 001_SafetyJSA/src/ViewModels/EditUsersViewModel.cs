/*
 * Lets the user choose which users belong to a topic. The checked user groups and the search term
 * filter a server-side user search, and the results become checkbox rows. Saving copies each row's
 * checked state onto the fetched user records and then persists them. Groups load once; users
 * reload on page appearance, on Search, on any change to SelectedUserGroups, and whenever
 * SearchTerm becomes blank. Users and UserList must stay in step, because SaveUsers finds each
 * row's record by matching its Value to the UserId text. A successful save raises UsersSaved.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;

namespace SafetyJSA.ViewModels
{
    public class EditUsersViewModel : BaseViewModel
    {
        private readonly IRestService _RestService;
        private readonly IDialogService _DialogService;
        /// <summary>
        /// Records from the last user search. LoadUsers replaces them, and they are null after a
        /// failed search. The parent reads them through UserList to build the PDF user list.
        /// </summary>
        private List<JSAUser> _UserList;
        private readonly IVariables _Variables;

        #region Properties

        public List<JSAUser> UserList => _UserList;

        public Topic Topic { get; set; }

        public ObservableCollection<CheckboxListItem> UserGroups { get; }

        /// <summary>
        /// Any add, remove or reset here reloads the users. The group filter itself is read from
        /// the IsChecked flags in UserGroups, not from this collection's contents.
        /// </summary>
        public ObservableCollection<object> SelectedUserGroups { get; }

        public ObservableCollection<CheckboxListItem> Users { get; }

        /// <summary>
        /// True means the next SelectAll checks every row; false means it unchecks them.
        /// </summary>
        private bool _IsSelectAllShown;
        public bool IsSelectAllShown
        {
            get => _IsSelectAllShown;
            set => SetProperty(ref _IsSelectAllShown, value);
        }

        private string _SearchTerm;
        public string SearchTerm
        {
            get => _SearchTerm;
            set => SetProperty(ref _SearchTerm, value);
        }

        public ICommand SelectAllCommand { get; }

        public IAsyncRelayCommand SaveUsersCommand { get; }

        public IAsyncRelayCommand SearchCommand { get; }


        #endregion

        #region Constructor

        public EditUsersViewModel(IRoutingService routing,
                IVariables variables,
                IDialogService dialogService,
                IRestService restService)
            : base(routing, variables)
        {
            _Variables = Splat.Locator.Current.GetService<IVariables>();
            _RestService = restService ?? Splat.Locator.Current.GetService<IRestService>();

            UserGroups = new ObservableCollection<CheckboxListItem>();
            SelectedUserGroups = new ObservableCollection<object>();
            SelectedUserGroups.CollectionChanged += SelectedUserGroups_CollectionChanged;
            Users = new ObservableCollection<CheckboxListItem>();

            _DialogService = dialogService;

            IsSelectAllShown = true;

            SelectAllCommand = new Command(SelectAll);
            // Save is enabled only while CanSaveUsers holds; CheckCanSaveUsers asks the UI to
            // re-evaluate it around each load.
            SaveUsersCommand = new AsyncRelayCommand(SaveUsers, CanSaveUsers);
            SearchCommand = new AsyncRelayCommand(Search);
        }

        // For designer
        public EditUsersViewModel()
            : this(null, null, null, null)
        { }

        #endregion

        #region BaseViewModel Overrides

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            await LoadUserGroups();
            await LoadUsers();

            IsBusy = false;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            // Clearing the search box, whether to null, empty or whitespace, reloads the full list
            // without pressing search.
            if (propertyName == "SearchTerm"
                && string.IsNullOrWhiteSpace(SearchTerm))
            {
                // Search (reset)
                SearchCommand.Execute(null);
            }
        }

        #endregion

        /// <summary>
        /// Toggles. With the flag true, every row is checked and the flag flips to false, so the
        /// next call unchecks every row and flips it back.
        /// </summary>
        private void SelectAll()
        {
            foreach (var user in Users)
                user.IsChecked = IsSelectAllShown;

            IsSelectAllShown = !IsSelectAllShown;
        }

        /// <summary>
        /// Saving needs a topic and at least one fetched user, so an empty search result disables
        /// it.
        /// </summary>
        private bool CanSaveUsers() =>
            Topic != null
            && _UserList != null
            && _UserList.Count > 0;

        private async Task Search()
        {
            IsBusy = true;
            await LoadUsers();
            IsBusy = false;
        }

        private async Task SaveUsers()
        {
            IsBusy = true;

            foreach (var cb in Users)
            {
                // Each row was built from _UserList in LoadUsers with Value set to the UserId
                // text, so each row has a matching record here.
                var user = _UserList.First(x => x.UserId.ToString() == cb.Value);
                // The selection is stored on the record as the text flag "1" or "0".
                user.Selected = cb.IsChecked ? "1" : "0";
            }

            // A failed or thrown save shows the error alert and keeps the choices on the page.
            if (!await TryToSaveToDataProvider())
            {
                await _DialogService.DisplayAlert(AppResources.TitleErrorSaveUser, string.Empty, AppResources.BtnOK);
                IsBusy = false;
                return;
            }

            await _DialogService.DisplayAlert(AppResources.TitleSaveUser, AppResources.MsgSaveUser, AppResources.BtnOK);

            IsBusy = false;

            OnUsersSaved();
        }

        public event EventHandler<EventArgs> UsersSaved;

        private void OnUsersSaved()
        {
            UsersSaved?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Event handlers must return void, so this one is async void; it reloads users whenever
        /// the group selection collection changes.
        /// </summary>
        private async void SelectedUserGroups_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            IsBusy = true;
            await LoadUsers();
            IsBusy = false;
        }

        private async Task LoadUserGroups()
        {
            // Groups are fetched only once per view model, so later appearances keep the existing
            // list and its check marks.
            if (UserGroups.Count > 0)
                return;

            var userGroups = await TryToGetUserGroupsFromDataProvider();
            if (userGroups == null || userGroups.Count == 0)
                return;

            userGroups.ForEach(x => UserGroups.Add(new CheckboxListItem()
            {
                Label = x.Name == "All Users" ? AppResources.ChkAllUsers : x.Name,
                Value = x.GroupId.ToString(),
                Color = (_Variables.IsValvoToEHS) ? CheckboxColor.InteractiveWhite : CheckboxColor.Primary
            }));
        }

        private void CheckCanSaveUsers()
        {
            // The re-evaluation is posted to the main thread because the command's
            // CanExecuteChanged drives bound UI.
            MainThread.BeginInvokeOnMainThread(() => SaveUsersCommand.NotifyCanExecuteChanged());
        }

        private async Task LoadUsers()
        {
            // Rows are cleared before the fetch, so the list is empty while the request runs and
            // stays empty if it fails.
            Users.Clear();
            CheckCanSaveUsers();

            // Group ids are parsed back from the Value strings set in LoadUserGroups. With no
            // group checked, the array is empty.
            var selectedGroupIds = UserGroups.Where(x => x.IsChecked)
                                            .Select(x => int.Parse(x.Value))
                                            .ToArray();

            _UserList = await TryToGetUsersFromRestService(selectedGroupIds);
            if (_UserList == null || _UserList.Count == 0)
                return;

            _UserList.ForEach(x => Users.Add(new CheckboxListItem()
            {
                Label = x.LastName + ", " + x.FirstName,
                Value = x.UserId,
                Color = (_Variables.IsValvoToEHS) ? CheckboxColor.InteractiveWhite : CheckboxColor.Primary,
                IsChecked = x.Selected != "0"
            }));

            CheckCanSaveUsers();
        }

        private async Task<List<JSAUser>> TryToGetUsersFromRestService(int[] selectedGroupIds)
        {
            try
            {
                // A null search term is sent as an empty string. Any exception, including one from
                // a null Topic, becomes null, which LoadUsers treats as no users.
                return await _RestService.GetUsersBySearch(Topic.TopicId, selectedGroupIds, SearchTerm ?? string.Empty);
            }
            catch
            {
                return null;
            }
        }

        private async Task<List<UserGroup>> TryToGetUserGroupsFromDataProvider()
        {
            try
            {
                return await DataProvider.GetUserGroups();
            }
            catch
            {
                return null;
            }
        }

        private async Task<bool> TryToSaveToDataProvider()
        {
            try
            {
                // Any exception becomes false, so SaveUsers shows the error alert and leaves the
                // choices on the page.
                return await DataProvider.Save(_UserList, Topic.TopicId);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
