/*
 * Backs a screen that either emails a topic's report to one recipient with up to three CC
 * addresses, or asks the server to approve the topic instead. The constructor fills the two
 * report-format choices and prefills the addresses from Variables. OnPageAppearing then decides
 * which of the two actions the single EmailCommand runs, and labels its button to match. CC edits
 * are written back to Variables as they change, and LoadEmailAddresses reads its prefill from
 * there. Both server calls go through IRestService and turn exceptions into false; on success an
 * alert is shown and the app navigates to the jsa route.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;
using Quararel.Maui.Extensions;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Text;

namespace SafetyJSA.ViewModels;

public class EditEmailViewModel : BaseViewModel
{
    private readonly IDialogService _DialogService;
    private readonly IRestService _RestService;
   
    /// <summary>
    /// Set in OnPageAppearing. Email reads it to send the one command to RequestApproval instead of
    /// SendEmail.
    /// </summary>
    private bool _ShouldRequestApprovalAndNotEmail;
    private readonly IVariables _Variables;

    /// <summary>
    /// Set once in the constructor: black when IsValvoToEHS is true, default otherwise.
    /// </summary>
    public CheckboxColor CheckboxColor { get; set; }

    /// <summary>
    /// Never assigned in this class. CanEmail needs it non-null with a positive TopicId, and both
    /// server calls read it.
    /// </summary>
    public Topic Topic { get; set; }
    private string _ToEmail;
    private string _Cc1Email;
    private bool _IsCc1Selected;
    private string _Cc2Email;
    private bool _IsCc2Selected;
    private string _Cc3Email;
    private bool _IsCc3Selected;

    private string _EmailButtonLabel;

    public string ToEmail
    {
        get { return _ToEmail; }
        set { SetProperty(ref _ToEmail, value); }
    }

    public string Cc1Email
    {
        get { return _Cc1Email; }
        set { SetProperty(ref _Cc1Email, value); }
    }

    public bool IsCc1Selected
    {
        get { return _IsCc1Selected; }
        set { SetProperty(ref _IsCc1Selected, value); }
    }

    public string Cc2Email
    {
        get { return _Cc2Email; }
        set { SetProperty(ref _Cc2Email, value); }
    }

    public bool IsCc2Selected
    {
        get { return _IsCc2Selected; }
        set { SetProperty(ref _IsCc2Selected, value); }
    }

    public string Cc3Email
    {
        get { return _Cc3Email; }
        set { SetProperty(ref _Cc3Email, value); }
    }

    public bool IsCc3Selected
    {
        get { return _IsCc3Selected; }
        set { SetProperty(ref _IsCc3Selected, value); }
    }

    public string EmailButtonLabel
    {
        get { return _EmailButtonLabel; }
        set { SetProperty(ref _EmailButtonLabel, value); }
    }

    /// <summary>
    /// Filled once by LoadReportFormats. The selected item's Value, "0" for PDF or "1" for Word, is
    /// the format string passed to the rest service.
    /// </summary>
    public ObservableCollection<RadioButtonListItem> ReportFormats { get; }
    private RadioButtonListItem _SelectedReportFormat;

    public RadioButtonListItem SelectedReportFormat
    {
        get { return _SelectedReportFormat; }
        set { SetProperty(ref _SelectedReportFormat, value); }
    }

    public IAsyncRelayCommand EmailCommand { get; }

    public EditEmailViewModel(IRoutingService routing, IVariables variables, IDialogService dialogService, IRestService restService) : base(routing, variables)
    {
        ReportFormats = new ObservableCollection<RadioButtonListItem>();
        // Email can run only while CanEmail holds: a topic with a positive id and an online state.
        EmailCommand = new AsyncRelayCommand(Email, CanEmail);

        _DialogService = dialogService;
        _RestService = restService;
        // Falls back to the Splat service locator when no IVariables is injected.
        _Variables = variables ?? Splat.Locator.Current.GetService<IVariables>();

        CheckboxColor = _Variables.IsValvoToEHS ? CheckboxColor.Black : CheckboxColor.Default;

        // LoadReportFormats preselects PDF. LoadEmailAddresses fills only blank fields, so values
        // already set are kept.
        LoadReportFormats();
        LoadEmailAddresses();
    }

    protected override Task OnPageAppearing()
    {
        // Both label and mode are reset on every appearance, so they follow the current Variables
        // and Topic. For example, RequireApprovals "Y", ApprovalLevel "R" and Approved "N" select
        // approval mode; any other combination emails.
        EmailButtonLabel = AppResources.BtnEmailJSADocument;
        _ShouldRequestApprovalAndNotEmail = false;
        // With a null Topic, Topic?.Approved is null, which is not "N", so the page stays in email
        // mode.
        if (Variables.RequireApprovals == "Y" && Variables.ApprovalLevel == "R" && Topic?.Approved == "N")
        {
            EmailButtonLabel = AppResources.BtnRequestApproval;
            _ShouldRequestApprovalAndNotEmail = true;
        }

        return base.OnPageAppearing();
    }

    /// <summary>
    /// Mirrors each CC slot into Variables. Editing an address copies it only while its box is
    /// ticked, and toggling the box writes the address or clears the stored value. For example,
    /// unticking CC2 sets Variables.EmailCC2 to empty while Cc2Email keeps its text.
    /// </summary>
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        if(propertyName == nameof(Cc1Email) && IsCc1Selected)
        {
            Variables.EmailCC1 = Cc1Email;
        }
        if (propertyName == nameof(IsCc1Selected))
        {
            Variables.EmailCC1 = IsCc1Selected ? Cc1Email : string.Empty;
        }

        if (propertyName == nameof(Cc2Email) && IsCc2Selected)
        {
            Variables.EmailCC2 = Cc2Email;
        }
        if (propertyName == nameof(IsCc2Selected))
        {
            Variables.EmailCC2 = IsCc2Selected ? Cc2Email : string.Empty;
        }

        if (propertyName == nameof(Cc3Email) && IsCc3Selected)
        {
            Variables.EmailCC3 = Cc3Email;
        }
        if (propertyName == nameof(IsCc3Selected))
        {
            Variables.EmailCC3 = IsCc3Selected ? Cc3Email : string.Empty;
        }
    }

    private bool CanEmail()
    {
        return Topic is not null && Topic.TopicId > 0 && IsOnline;
    }

    private async Task Email()
    {
        if (_ShouldRequestApprovalAndNotEmail)
        {
            await RequestApproval();
        }
        else
        {
            await SendEmail();
        }
    }

    private async Task RequestApproval()
    {
        // No address validation happens here, because only the topic id is sent.
        if (await TryToRequestApprovalInRestService())
        {
            var msg = AppResources.MsgEmailRequestSent;
            await _DialogService.DisplayAlert(AppResources.TitleEmailRequestSent, msg, AppResources.BtnOK);
            await Routing.NavigateTo("///jsa");
        }
        else
        {
            await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
        }
    }

    private async Task SendEmail()
    {
        // All failed checks are joined into one alert, and nothing is sent.
        var validationErrorText = GetValidationErrors();
        if (!string.IsNullOrWhiteSpace(validationErrorText))
        {
            await _DialogService.DisplayAlert("", validationErrorText, AppResources.BtnOK);
            return;
        }

        if (await TryToSendEmailInRestServcie())
        {
            var msg = AppResources.MsgEmailSent;
            if (Variables.AccountID >= 100000)
            {
                msg = AppResources.MsgEmailSentTo + " " + ToEmail + ".";
            }
            await _DialogService.DisplayAlert(AppResources.TitleEmailSent, msg, AppResources.BtnOK);
            await Routing.NavigateTo("///jsa");
        }
        else
        {
            await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
        }
    }

    /// <summary>
    /// ToEmail must pass IsEmailAddress, while a CC field is checked only when it is not blank,
    /// ticked or not. A missing format also adds a line. An empty string means every check passed.
    /// </summary>
    private string GetValidationErrors()
    {
        StringBuilder validationErrors = new StringBuilder();

        if (!ToEmail.IsEmailAddress())
        {
            validationErrors.AppendLine(AppResources.ValidateEmaiAddress);
        }

        if (!string.IsNullOrWhiteSpace(Cc1Email) && !Cc1Email.IsEmailAddress())
        {
            validationErrors.AppendLine(AppResources.ValidateEmaiCC1);
        }

        if (!string.IsNullOrWhiteSpace(Cc2Email) && !Cc2Email.IsEmailAddress())
        {
            validationErrors.AppendLine(AppResources.ValidateEmaiCC2);
        }

        if (!string.IsNullOrWhiteSpace(Cc3Email) && !Cc3Email.IsEmailAddress())
        {
            validationErrors.AppendLine(AppResources.ValidateEmaiCC3);
        }

        if (SelectedReportFormat is null)
        {
            validationErrors.AppendLine(AppResources.ValidateFormatReport);
        }

        return validationErrors.ToString();
    }

    /// <summary>
    /// The early return keeps a second call from adding duplicate items. The two branches differ
    /// only in radio-button color.
    /// </summary>
    private void LoadReportFormats()
    {
        if (ReportFormats.Count > 0)
        {
            return;
        }

        if (Variables.IsValvoToEHS)
        {
            ReportFormats.Add(new RadioButtonListItem
            {
                Label = "PDF",
                Value = "0",
                Color = RadioButtonColor.Black
            });
            ReportFormats.Add(new RadioButtonListItem
            {
                Label = AppResources.RbtWord,
                Value = "1",
                Color = RadioButtonColor.Black
            });
        }
        else
        {
            ReportFormats.Add(new RadioButtonListItem
            {
                Label = "PDF",
                Value = "0",
                Color = RadioButtonColor.Default
            });
            ReportFormats.Add(new RadioButtonListItem
            {
                Label = AppResources.RbtWord,
                Value = "1",
                Color = RadioButtonColor.Default
            });
        }

        // Defaults to the first item, PDF, so the format check in GetValidationErrors passes
        // unless the selection is cleared.
        if (SelectedReportFormat is null)
        {
            SelectedReportFormat = ReportFormats[0];
        }
    }

    /// <summary>
    /// Only blank fields are filled. ToEmail defaults to the user's own address, and each CC is
    /// ticked only when Variables already holds an address for it.
    /// </summary>
    private void LoadEmailAddresses()
    {
        if (string.IsNullOrWhiteSpace(ToEmail))
        {
            ToEmail = Variables.UsersEmail;
        }

        if (string.IsNullOrWhiteSpace(Cc1Email))
        {
            IsCc1Selected = false;
            if (!string.IsNullOrWhiteSpace(Variables.EmailCC1))
            {
                // The address is set before the box is ticked. The write-back in OnPropertyChanged
                // then stores the same address again; with the order reversed, it would copy a
                // still-blank Cc1Email into Variables.
                Cc1Email = Variables.EmailCC1;
                IsCc1Selected = true;
            }
        }

        if (string.IsNullOrWhiteSpace(Cc2Email))
        {
            IsCc2Selected = false;
            if (!string.IsNullOrWhiteSpace(Variables.EmailCC2))
            {
                Cc2Email = Variables.EmailCC2;
                IsCc2Selected = true;
            }
        }

        if (string.IsNullOrWhiteSpace(Cc3Email))
        {
            IsCc3Selected = false;
            if (!string.IsNullOrWhiteSpace(Variables.EmailCC3))
            {
                Cc3Email = Variables.EmailCC3;
                IsCc3Selected = true;
            }
        }
    }

    private string CreateCCEmailAddressList()
    {
        string list = string.Empty;
        if (Cc1Email.IsEmailAddress())
        {
            // A comma is added only when the list already has an entry, so there is never a
            // leading comma.
            list += (string.IsNullOrWhiteSpace(list) ? "" : ",") + Cc1Email;
        }

        if (Cc2Email.IsEmailAddress())
        {
            list += (string.IsNullOrWhiteSpace(list) ? "" : ",") + Cc2Email;
        }

        if (Cc3Email.IsEmailAddress())
        {
            list += (string.IsNullOrWhiteSpace(list) ? "" : ",") + Cc3Email;
        }

        return list;
    }

    /// <summary>
    /// Any exception is reported as false, so the caller shows the error and stays on the page.
    /// </summary>
    private async Task<bool> TryToSendEmailInRestServcie()
    {
        try
        {
            return await _RestService.Email(Topic.TopicId, Topic.Name, ToEmail, CreateCCEmailAddressList(), SelectedReportFormat.Value);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An exception counts as failure, so the error is shown and the page stays open.
    /// </summary>
    private async Task<bool> TryToRequestApprovalInRestService()
    {
        try
        {
            // Only the topic id is sent; the addresses and format play no part in an approval
            // request.
            return await _RestService.RequestApproval(Topic.TopicId);
        }
        catch
        {
            return false;
        }
    }
}
