/*
 * Backs a user-management screen that lists users from the REST service, filtered by SearchTerm,
 * and lets the user add, edit or delete one. Selecting a user or starting an add enters editing
 * mode, where SetState copies the user's names into separate form fields. Save writes them onto
 * the user object only when it calls the service. A new user is marked by UserId "0", and only
 * then are group checkboxes shown, validated and sent as a comma-separated id list. A successful
 * save or delete reloads the list and leaves editing mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.Services;
using Quararel.Maui.Models.Enums;
using SafetyJSA.Models;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using SafetyJSA.LocalizationResources;
using Splat;

namespace SafetyJSA.ViewModels
{
    public class ManageUsersViewModel : BaseViewModel
    {
        private readonly IRestService _RestService;
        private readonly IDialogService _DialogService;
        private readonly IVariables _Variables;

        #region Class Properties

        /// <summary>
        /// Changed only through SetState; true while the edit form for SelectedUser is open.
        /// </summary>
        private bool _IsEditing;
        public bool IsEditing
        {
            get => _IsEditing;
            set => SetProperty(ref _IsEditing, value);
        }

        /// <summary>
        /// True only while editing a new user (UserId "0"), because groups are sent only when a
        /// user is created.
        /// </summary>
        private bool _IsGroupListShown;
        public bool IsGroupListShown
        {
            get => _IsGroupListShown;
            set => SetProperty(ref _IsGroupListShown, value);
        }

        private string _SearchTerm;
        public string SearchTerm
        {
            get => _SearchTerm;
            set => SetProperty(ref _SearchTerm, value);
        }
        /// <summary>
        /// Refilled in place by LoadUsers, so bindings keep the same collection instance.
        /// </summary>
        public ObservableCollection<JSAUser> Users { get; }
        private JSAUser _SelectedUser;
        public JSAUser SelectedUser
        {
            get => _SelectedUser;
            set => SetProperty(ref _SelectedUser, value);
        }
        public IAsyncRelayCommand SearchCommand { get; }
        public IAsyncRelayCommand AddUserCommand { get; }

        #endregion

        #region Form Properties

        /// <summary>
        /// The form fields hold edits apart from SelectedUser until Save copies them across, so
        /// CancelEdit discards edits just by leaving editing mode.
        /// </summary>
        private string _SelectedUserFirstName;
        public string SelectedUserFirstName
        {
            get => _SelectedUserFirstName;
            set => SetProperty(ref _SelectedUserFirstName, value);
        }

        private string _SelectedUserLastName;
        public string SelectedUserLastName
        {
            get => _SelectedUserLastName;
            set => SetProperty(ref _SelectedUserLastName, value);
        }
        #endregion

        #region Header Properties/Props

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
        #endregion

        #region Groups

        /// <summary>
        /// Rebuilt by LoadUserGroups each time an add starts; checked items become the new user's
        /// group ids.
        /// </summary>
        public ObservableCollection<CheckboxListItem> UserGroups { get; }

        #endregion

        #region Buttons

        public IAsyncRelayCommand SaveCommand { get; }
        public System.Windows.Input.ICommand CancelEditCommand { get; }
        public IAsyncRelayCommand DeleteCommand { get; }
        public IAsyncRelayCommand ClearCommand { get; }

        #endregion

        public ManageUsersViewModel(IRoutingService routing, IVariables variables, IRestService restService, IDialogService dialogService) : base(routing, variables)
        {
            // When the parameterless constructor passes nulls, these services come from the Splat
            // locator instead.
            _RestService = restService ?? Locator.Current.GetService<IRestService>();
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
            _Variables = Locator.Current.GetService<IVariables>();

            Users = new ObservableCollection<JSAUser>();
            UserGroups = new ObservableCollection<CheckboxListItem>();

            SearchCommand = new AsyncRelayCommand(Search);
            AddUserCommand = new AsyncRelayCommand(AddUser);
            CancelEditCommand =  new Microsoft.Maui.Controls.Command(() => CancelEdit());
            SaveCommand = new AsyncRelayCommand(Save);
            DeleteCommand = new AsyncRelayCommand(Delete);
            // Clear is enabled only while SearchTerm has non-blank text; OnPropertyChanged asks
            // the command to re-check this on every change.
            ClearCommand = new AsyncRelayCommand(Clear, CanClear);

            // Start outside editing mode with no selected user.
            SetState(false);
        }

        public ManageUsersViewModel() : this(null, null, null, null)
        {
        }

        protected override async Task OnPageAppearing()
        {
            IsBusy = true;
            await LoadUsers();
            if (IsOnline)
            {
                // When SelectedApp is 1 the title is hidden whatever the connection and
                // HeaderImage is left as it was; otherwise the title is shown and IsOnline picks
                // the image, the red one when offline.
                if (Variables.SelectedApp == 1)
                {
                    IsTitle = false;
                }
                else
                {
                    HeaderImage = "safety_reports_logo.png";
                    IsTitle = true;
                }
            }
            else
            {
                if (Variables.SelectedApp == 1)
                {
                    IsTitle = false;
                }
                else
                {
                    HeaderImage = "safety_reports_logo_red.png";
                    IsTitle = true;
                }
            }
            IsBusy = false;
        }
        protected override void OnPropertyChanged(string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);

            // Selecting a non-null user opens the form with its names; SetState(false) sets
            // SelectedUser to null, which lands here without re-entering editing.
            if (propertyName == nameof(SelectedUser) && SelectedUser != null)
            {
                SetState(true);
            }

            if (propertyName == nameof(SearchTerm))
            {
                // Blanking the search, by typing it away or through Clear, reloads the unfiltered
                // list at once; a non-blank term waits for SearchCommand.
                if (string.IsNullOrWhiteSpace(SearchTerm))
                {
                    SearchCommand.Execute(null);
                }

                ClearCommand.NotifyCanExecuteChanged();
            }
        }
        private async Task Search()
        {
            IsBusy = true;
            await LoadUsers();
            IsBusy = false;
        }

        #region Private Methods
        private async Task LoadUsers()
        {
            // The list is emptied before the fetch, so after a failure it shows no users; null
            // from the service shows an error, while an empty list just leaves it empty.
            if (Users.Count > 0)
            {
                Users.Clear();
            }

            List<JSAUser> jsaUsers = await TryToGetUsersFromRestService();

            if (jsaUsers == null || jsaUsers.Count == 0)
            {
                if (jsaUsers == null)
                    await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
                return;
            }

            jsaUsers.ForEach(x => Users.Add(x));
        }
        private async Task LoadUserGroups()
        {
            if (UserGroups.Count > 0)
            {
                UserGroups.Clear();
            }

            List<UserGroup> userGroups = await TryToGetUserGroupsFromRestService();

            if (userGroups == null || userGroups.Count == 0)
            {
                return;
            }
            // Each group becomes a checkbox whose Value is the group id as text; only a group
            // named exactly "All Users" gets the localized label.
            userGroups.ForEach(x => UserGroups.Add(new CheckboxListItem
            {
                Color = _Variables.IsValvoToEHS ? CheckboxColor.Orange : CheckboxColor.Green,
                Label = x.Name == "All Users" ? AppResources.ChkAllUsers : x.Name,
                Value = x.GroupId.ToString()
            })); ;
            // The return above means there is at least one item here; the first group starts
            // checked, so a new user gets a group unless it is unticked.
            UserGroups.First().IsChecked = true;
        }
        private void CancelEdit()
        {
            SetState(false);
        }
        private bool CanClear()
        {
            return !string.IsNullOrWhiteSpace(SearchTerm);
        }
        /// <summary>
        /// Setting SearchTerm to empty is enough: OnPropertyChanged then reloads the full list and
        /// disables this command.
        /// </summary>
        private Task Clear()
        {
            SearchTerm = string.Empty;

            return Task.CompletedTask;
        }
        private async Task AddUser()
        {
            IsBusy = true;
            // Groups are reloaded for each add, which also resets every checkbox; an empty result,
            // from failure or no groups, blocks the add with an error.
            await LoadUserGroups();
            if (UserGroups.Count == 0)
            {
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
                IsBusy = false;
                return;
            }
            // Setting SelectedUser already runs SetState(true) through OnPropertyChanged, which
            // fills the form with this user's null names; the call below repeats it.
            SelectedUser = new JSAUser { UserId = "0" };

            SetState(true);
            IsBusy = false;
        }
        private async Task Save()
        {
            if (!await IsValid() || SelectedUser == null)
            {
                return;
            }

            IsBusy = true;
            // Names are copied from the form fields only here, and put back if the save fails, so
            // Cancel leaves the user object unchanged.
            var (firstName, lastName) = (SelectedUser.FirstName, SelectedUser.LastName);
            SelectedUser.FirstName = SelectedUserFirstName;
            SelectedUser.LastName = SelectedUserLastName;

            // Groups are attached only for a new user; an existing user's UserGroups value is sent
            // as it is.
            if (SelectedUser.UserId == "0")
            {
                SelectedUser.UserGroups = CreateSelectedUserGroupsList();
            }

            // On failure editing mode stays on, so the form keeps what was typed for another try.
            if (!await TryToSaveUserInRestService())
            {
                (SelectedUser.FirstName, SelectedUser.LastName) = (firstName, lastName);
                await _DialogService.DisplayAlert(AppResources.TitleErrorSaveUser, string.Empty, AppResources.BtnOK);
                IsBusy = false;
                return;
            }

            // After a save the list is refetched and editing ends, which clears SelectedUser; the
            // saved user is not reselected.
            await _DialogService.DisplayAlert(AppResources.TitleSavedUser, string.Empty, AppResources.BtnOK);
            await LoadUsers();
            SetState(false);
            IsBusy = false;
        }
        private async Task Delete()
        {
            if (SelectedUser == null)
            {
                return;
            }

            IsBusy = true;
            // Declining the confirmation also closes the form.
            if (!await _DialogService.DisplayYesNoAlert(AppResources.TitleDeleteUser, AppResources.MsgDeleteUser, AppResources.BtnDelete, AppResources.BtnCancel))
            {
                SetState(false);
                IsBusy = false;
                return;
            }

            var result = await TryToDeleteUserFromRestService();
            // The reply is matched by substring: text containing "Success" counts as deleted, text
            // containing "JSATopicUser" gets the unable-to-delete warning, and anything else,
            // including "Error" from a caught exception, gets the generic error. On both failure
            // paths the form stays open and the list is not reloaded.
            if (result.Contains("Success"))
            {
                await _DialogService.DisplayAlert(AppResources.TitleDeletedUser, string.Empty, AppResources.BtnOK);
            }
            else
            {
                if (result.Contains("JSATopicUser"))
                {
                    await _DialogService.DisplayAlert(AppResources.TitleWarning, AppResources.MsgUnableDeleteUser, AppResources.BtnOK);
                    IsBusy = false;
                    return;
                }
                else
                {
                    await _DialogService.DisplayAlert(AppResources.TitleErrorDeleteUser, string.Empty, AppResources.BtnOK);
                    IsBusy = false;
                    return;
                }
            }

            await LoadUsers();
            SetState(false);
            IsBusy = false;
        }
        /// <summary>
        /// Checked Values "3" and "7" give "3,7"; with none checked the result is an empty string.
        /// </summary>
        private string CreateSelectedUserGroupsList()
        {
            var selectedGroupIds = UserGroups.Where(x => x.IsChecked).Select(x => x.Value).ToArray();

            return string.Join(",", selectedGroupIds);
        }
        /// <summary>
        /// Collects every problem into one alert, one line each; a blank first name plus no checked
        /// group on a new user gives two lines. The group rule applies only to new users.
        /// </summary>
        private async Task<bool> IsValid()
        {
            var errors = new System.Text.StringBuilder();

            if (string.IsNullOrWhiteSpace(SelectedUserFirstName))
            {
                errors.AppendLine(AppResources.RequiredFirstName);
            }
            if (string.IsNullOrWhiteSpace(SelectedUserLastName))
            {
                errors.AppendLine(AppResources.RequiredLastName);
            }
            if (SelectedUser.UserId == "0" && !UserGroups.Any(x => x.IsChecked))
            {
                errors.AppendLine(AppResources.RequiredSelectGroup);
            }

            if (errors.Length > 0)
            {
                await _DialogService.DisplayAlert(AppResources.TitleMissingInformation, errors.ToString(), AppResources.BtnOK);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Enabling copies names only when a user is selected; disabling clears SelectedUser.
        /// IsEditing is set last, after the form fields are filled.
        /// </summary>
        private void SetState(bool enableEditing)
        {
            if (enableEditing && SelectedUser != null)
            {
                SelectedUserFirstName = SelectedUser.FirstName;
                SelectedUserLastName = SelectedUser.LastName;
                IsGroupListShown = SelectedUser.UserId == "0" ? true : false;
            }

            if (!enableEditing)
            {
                SelectedUser = null;
            }

            IsEditing = enableEditing;
        }
        #endregion Private Methods

        #region Rest Service Interactions
        private async Task<List<JSAUser>> TryToGetUsersFromRestService()
        {
            try
            {
                // A null search term is sent as an empty string; a failed call yields null, for
                // which the caller shows the error.
                return await _RestService.GetUsers(SearchTerm ?? string.Empty);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// An exception is reported as false, the same as a refusal from the service.
        /// </summary>
        private async Task<bool> TryToSaveUserInRestService()
        {
            try
            {
                return await _RestService.Save(SelectedUser);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Any exception becomes "Error", which Delete treats as a generic failure.
        /// </summary>
        private async Task<string> TryToDeleteUserFromRestService()
        {
            try
            {
                return await _RestService.Delete(SelectedUser);
            }
            catch
            {
                return "Error";
            }
        }
        /// <summary>
        /// Null on exception; LoadUserGroups treats null the same as an empty list.
        /// </summary>
        private async Task<List<UserGroup>> TryToGetUserGroupsFromRestService()
        {
            try
            {
                return await _RestService.GetAllUserGroups();
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
