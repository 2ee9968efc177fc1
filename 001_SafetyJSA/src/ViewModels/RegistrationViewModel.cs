/*
 * Drives a self-registration form: bound fields collect name, email, company, address and phone,
 * and States supplies two-letter codes for a state picker, built on first appearance. Register
 * runs ValidateUserInput, which stops at the first failed check with its own alert, and only then
 * packs the fields into a RegistrationView and sends it through the REST service. The reply's
 * ResponseCode decides the result: "200" confirms and returns to the login route, "400" shows the
 * server's message when it has a header, and anything else, including a failed call, shows a
 * generic error. Cancel and the back button both go to the login route without sending anything.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using SafetyJSA.Utilities;
using Quararel.Maui.Services;
using Quararel.Maui.Models;
using Splat;

namespace SafetyJSA.ViewModels
{
    internal class RegistrationViewModel : BaseViewModel
    {
        private readonly IRoutingService _NavigationService;
        private readonly IDialogService _DialogService;
        private readonly IRestService _RestService;

        #region Class Properties
        private string _FirstName;
        public string FirstName
        {
            get => _FirstName;
            set => SetProperty(ref _FirstName, value);
        }

        private string _LastName;
        public string LastName
        {
            get => _LastName;
            set => SetProperty(ref _LastName, value);
        }

        private string _Email;
        public string Email
        {
            get => _Email;
            set => SetProperty(ref _Email, value);
        }

        private string _ConfirmEmail;
        public string ConfirmEmail
        {
            get => _ConfirmEmail;
            set => SetProperty(ref _ConfirmEmail, value);
        }

        private string _Company;
        public string Company
        {
            get => _Company;
            set => SetProperty(ref _Company, value);
        }

        private string _Address1;
        public string Address1
        {
            get => _Address1;
            set => SetProperty(ref _Address1, value);
        }

        private string _Address2;
        public string Address2
        {
            get => _Address2;
            set => SetProperty(ref _Address2, value);
        }

        private string _City;
        public string City
        {
            get => _City;
            set => SetProperty(ref _City, value);
        }

        /// <summary>
        /// Holds one item from States; only its Value is sent, and an empty string when nothing is
        /// picked.
        /// </summary>
        private DropDownListItem _SelectedState;
        public DropDownListItem SelectedState
        {
            get => _SelectedState;
            set => SetProperty(ref _SelectedState, value);
        }
        /// <summary>
        /// Filled once by LoadStates and never cleared, so repeated appearances show the same
        /// items.
        /// </summary>
        public ObservableCollection<DropDownListItem> States { get; }

        private string _ZipCode;
        public string ZipCode
        {
            get => _ZipCode;
            set => SetProperty(ref _ZipCode, value);
        }

        private string _PhoneNumber;
        public string PhoneNumber
        {
            get => _PhoneNumber;
            set => SetProperty(ref _PhoneNumber, value);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Both commands wrap async void methods, so executing one returns before its dialogs or
        /// navigation finish.
        /// </summary>
        public ICommand CancelCommand { get; set; }
        public ICommand RegisterCommand { get; set; }
        #endregion

        public RegistrationViewModel(IRoutingService navigationService = null, IVariables variables = null, IDialogService dialogService = null, IRestService restService = null) : base(navigationService, variables)
        {
            // Null arguments, as from the parameterless constructor, fall back to services from
            // the Splat locator; base receives the arguments as given.
            _NavigationService = navigationService ?? Locator.Current.GetService<IRoutingService>();
            _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();
            _RestService = restService ?? Locator.Current.GetService<IRestService>();

            CancelCommand = new Microsoft.Maui.Controls.Command(() => Cancel());
            RegisterCommand = new Microsoft.Maui.Controls.Command(() => Register());

            States = new ObservableCollection<DropDownListItem>();
        }

        public RegistrationViewModel() : this(null, null, null, null)
        {
        }

        /// <summary>
        /// LoadStates runs synchronously, so IsBusy is true only while the list is built; the task
        /// from the base implementation is returned.
        /// </summary>
        protected override Task OnPageAppearing()
        {
            IsBusy = true;
            LoadStates();
            IsBusy = false;

            return base.OnPageAppearing();
        }
        /// <summary>
        /// The back button takes the same path as Cancel, straight to the login route.
        /// </summary>
        protected override async Task OnBackButton(object source)
        {
            Cancel();
        }
        /// <summary>
        /// Checks run in order: first name, last name, email, confirm email, match, company. The
        /// first failure shows its alert and returns false, so one problem is reported per attempt.
        /// Address, city, state, zip and phone are optional.
        /// </summary>
        private async Task<bool> ValidateUserInput()
        {
            //First Name
            if (string.IsNullOrWhiteSpace(FirstName))
            {
                await _DialogService.DisplayAlert(AppResources.TitleMissingFirstName, AppResources.MissingFirstNameMsg, AppResources.BtnOkay);
                return false;
            }

            //Last Name
            if (string.IsNullOrWhiteSpace(LastName))
            {
                await _DialogService.DisplayAlert(AppResources.TitleMissingLastName, AppResources.MissingLastNameMsg, AppResources.BtnOkay);
                return false;
            }

            //Email
            if (string.IsNullOrWhiteSpace(Email))
            {
                await _DialogService.DisplayAlert(AppResources.TitleMissingEmail, AppResources.MissingEmailMsg, AppResources.BtnOkay);
                return false;
            }
            // Email is non-blank by this point, so this branch turns only on
            // ValidateMethods.IsValidEmail.
            if (!string.IsNullOrWhiteSpace(Email) && !ValidateMethods.IsValidEmail(Email))
            {
                await _DialogService.DisplayAlert(AppResources.TitleInvalidEmail, AppResources.InvalidEmailMsg, AppResources.BtnOkay);
                return false;
            }

            //Confirm Email
            if (string.IsNullOrWhiteSpace(ConfirmEmail))
            {
                await _DialogService.DisplayAlert(AppResources.TitleConfirmEmail, AppResources.ConfirmEmailMsg, AppResources.BtnOkay);
                return false;
            }
            // ConfirmEmail is non-blank here, so only its format decides this branch.
            if (!string.IsNullOrWhiteSpace(ConfirmEmail) && !ValidateMethods.IsValidEmail(ConfirmEmail))
            {
                await _DialogService.DisplayAlert(AppResources.TitleInvalidConfirmEmail, AppResources.InvalidConfirmEmailMsg, AppResources.BtnOkay);
                return false;
            }

            //Email Match?
            if (!string.Equals(Email, ConfirmEmail, StringComparison.InvariantCultureIgnoreCase))
            {
                await _DialogService.DisplayAlert(AppResources.TitleEmailsDontMatch, AppResources.EmailsDontMatchMsg, AppResources.BtnOkay);
                return false;
            }

            //Company
            if (string.IsNullOrWhiteSpace(Company))
            {
                await _DialogService.DisplayAlert(AppResources.TitleMissingCompany, AppResources.MissingCompanyMsg, AppResources.BtnOkay);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Each null field becomes an empty string, so the request never carries null; ConfirmEmail
        /// is sent too, and a missing state becomes an empty State.
        /// </summary>
        private RegistrationView CreateRegistration()
        {
            return new RegistrationView
            {
                FirstName = FirstName ?? string.Empty,
                LastName = LastName ?? string.Empty,
                Email = Email ?? string.Empty,
                ConfirmEmail = ConfirmEmail ?? string.Empty,
                Address1 = Address1 ?? string.Empty,
                Address2 = Address2 ?? string.Empty,
                City = City ?? string.Empty,
                State = SelectedState?.Value ?? string.Empty,
                Zip = ZipCode ?? string.Empty,
                CellPhone = PhoneNumber ?? string.Empty,
                Company = Company ?? string.Empty
            };
        }
        private void LoadStates()
        {
            // The page can appear many times; this guard builds the list only once per view model,
            // so entries are not duplicated.
            if (States.Count > 0)
            {
                return;
            }

            // Value and Text are the same code, so what the picker shows is what
            // CreateRegistration sends.
            States.Add(new DropDownListItem { Value = "AK", Text = "AK" });
            States.Add(new DropDownListItem { Value = "AL", Text = "AL" });
            States.Add(new DropDownListItem { Value = "AR", Text = "AR" });
            States.Add(new DropDownListItem { Value = "AZ", Text = "AZ" });
            States.Add(new DropDownListItem { Value = "CA", Text = "CA" });
            States.Add(new DropDownListItem { Value = "CO", Text = "CO" });
            States.Add(new DropDownListItem { Value = "CT", Text = "CT" });
            States.Add(new DropDownListItem { Value = "DE", Text = "DE" });
            States.Add(new DropDownListItem { Value = "FL", Text = "FL" });
            States.Add(new DropDownListItem { Value = "GA", Text = "GA" });
            States.Add(new DropDownListItem { Value = "HI", Text = "HI" });
            States.Add(new DropDownListItem { Value = "IA", Text = "IA" });
            States.Add(new DropDownListItem { Value = "ID", Text = "ID" });
            States.Add(new DropDownListItem { Value = "IL", Text = "IL" });
            States.Add(new DropDownListItem { Value = "IN", Text = "IN" });
            States.Add(new DropDownListItem { Value = "KS", Text = "KS" });
            States.Add(new DropDownListItem { Value = "KY", Text = "KY" });
            States.Add(new DropDownListItem { Value = "LA", Text = "LA" });
            States.Add(new DropDownListItem { Value = "MA", Text = "MA" });
            States.Add(new DropDownListItem { Value = "MD", Text = "MD" });
            States.Add(new DropDownListItem { Value = "ME", Text = "ME" });
            States.Add(new DropDownListItem { Value = "MI", Text = "MI" });
            States.Add(new DropDownListItem { Value = "MN", Text = "MN" });
            States.Add(new DropDownListItem { Value = "MO", Text = "MO" });
            States.Add(new DropDownListItem { Value = "MS", Text = "MS" });
            States.Add(new DropDownListItem { Value = "MT", Text = "MT" });
            States.Add(new DropDownListItem { Value = "NC", Text = "NC" });
            States.Add(new DropDownListItem { Value = "ND", Text = "ND" });
            States.Add(new DropDownListItem { Value = "NE", Text = "NE" });
            States.Add(new DropDownListItem { Value = "NH", Text = "NH" });
            States.Add(new DropDownListItem { Value = "NJ", Text = "NJ" });
            States.Add(new DropDownListItem { Value = "NM", Text = "NM" });
            States.Add(new DropDownListItem { Value = "NV", Text = "NV" });
            States.Add(new DropDownListItem { Value = "NY", Text = "NY" });
            States.Add(new DropDownListItem { Value = "OH", Text = "OH" });
            States.Add(new DropDownListItem { Value = "OK", Text = "OK" });
            States.Add(new DropDownListItem { Value = "OR", Text = "OR" });
            States.Add(new DropDownListItem { Value = "PA", Text = "PA" });
            States.Add(new DropDownListItem { Value = "RI", Text = "RI" });
            States.Add(new DropDownListItem { Value = "SC", Text = "SC" });
            States.Add(new DropDownListItem { Value = "SD", Text = "SD" });
            States.Add(new DropDownListItem { Value = "TN", Text = "TN" });
            States.Add(new DropDownListItem { Value = "TX", Text = "TX" });
            States.Add(new DropDownListItem { Value = "UT", Text = "UT" });
            States.Add(new DropDownListItem { Value = "VT", Text = "VT" });
            States.Add(new DropDownListItem { Value = "VA", Text = "VA" });
            States.Add(new DropDownListItem { Value = "WA", Text = "WA" });
            States.Add(new DropDownListItem { Value = "WI", Text = "WI" });
            States.Add(new DropDownListItem { Value = "WV", Text = "WV" });
            States.Add(new DropDownListItem { Value = "WY", Text = "WY" });
        }

        #region Private Methods
        /// <summary>
        /// Leaves without saving or asking; nothing typed is kept once the route changes.
        /// </summary>
        private async void Cancel()
        {
            await Routing.NavigateTo("///login");
        }
        /// <summary>
        /// Nothing is sent unless validation passes, and validation has already shown its own alert
        /// when it fails.
        /// </summary>
        private async void Register()
        {
            if (!await ValidateUserInput())
            {
                return;
            }

            // Null here means the call threw, or the service itself returned null.
            HttpResponse<RegistrationView> response = await TryToRegisterInTheService();

            // Codes are compared as exact strings, so only "200" counts as success and only "400"
            // reaches the server-message branch.
            if (response != null && response.ResponseCode == "200")
            {
                await _DialogService.DisplayAlert(AppResources.TitleNotification, AppResources.RegisterSuccessMsg, AppResources.BtnOkay);
                await Routing.NavigateTo("///login");
            }
            else if(response != null && response.ResponseCode == "400")
            {
                // The server's header and message are shown as they come; without a header the
                // generic error appears instead.
                if(!string.IsNullOrEmpty(response.MessageHeader))
                {
                    await _DialogService.DisplayAlert(response.MessageHeader, response.ResponseMessage, AppResources.BtnOkay);
                    return;
                }

                // The form stays on screen with its values, so the user can correct them and
                // register again.
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOkay);
                return;
            }
            else
            {
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOkay);
                return;
            }
        }
        #endregion

        #region Rest Service Interactions
        /// <summary>
        /// CreateRegistration sits inside the try, so an exception while building or sending the
        /// request gives null, which Register reports as a generic error.
        /// </summary>
        private async Task<HttpResponse<RegistrationView>> TryToRegisterInTheService()
        {
            try
            {
                RegistrationView registration = CreateRegistration();
                return await _RestService.RegisterAsync(registration);
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
