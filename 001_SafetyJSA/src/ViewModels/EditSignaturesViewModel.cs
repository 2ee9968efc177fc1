/*
 * Backs a list of a topic's users and an editor for each user's signature. On every appearance the
 * list is rebuilt from DataProvider. Selecting a user loads that user's stored signature image, if
 * there is one, and opens the single-signature page with this same view model. The save and delete
 * commands act on SelectedSignature, and IsSignatureSaved decides which one is enabled: new
 * drawing bytes clear it so Save is enabled, while a loaded stored signature enables Delete. Both
 * commands set IsBusy around the data call and go back a page only on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;

namespace SafetyJSA.ViewModels;

public class EditSignaturesViewModel : BaseViewModel
{
    private readonly IRestService _RestService;
    private readonly IDialogService _DialogService;
    private JSAUser _SelectedSignature;
    private byte[] _SelectedSignatureBytes;
    private bool _IsSignatureSaved;
    private bool _isShowSignaturePad;

    public Topic Topic { get; set; }
    public ObservableCollection<JSAUser> Signatures { get; }

    public JSAUser SelectedSignature
    {
        get { return _SelectedSignature; }
        set { SetProperty(ref _SelectedSignature, value); }
    }

    public byte[] SelectedSignatureBytes
    {
        get { return _SelectedSignatureBytes; }
        set { SetProperty(ref _SelectedSignatureBytes, value); }
    }

    public bool IsSignatureSaved
    {
        get { return _IsSignatureSaved; }
        set { SetProperty(ref _IsSignatureSaved, value); }
    }

    public bool IsShowSignaturePad
    {
        get { return _isShowSignaturePad; }
        set { SetProperty(ref _isShowSignaturePad, value); }
    }

    public IAsyncRelayCommand<JSAUser> SelectSignatureCommand { get; }
    public IAsyncRelayCommand SaveSignatureCommand { get; }
    public IAsyncRelayCommand DeleteSignatureCommand { get; }

    public EditSignaturesViewModel(IRoutingService routing, IVariables variables, IRestService restService, IDialogService dialogService) : base(routing, variables)
    {
        _RestService = restService;
        _DialogService = dialogService;
        Signatures = new ObservableCollection<JSAUser>();
        SelectSignatureCommand = new AsyncRelayCommand<JSAUser>(SelectSignature);
        SaveSignatureCommand = new AsyncRelayCommand(SaveSignature, CanSaveSignature);
        DeleteSignatureCommand = new AsyncRelayCommand(DeleteSignature, CanDeleteSignature);
        IsShowSignaturePad = false;
    }

    /// <summary>
    /// Assigning SelectedSignatureBytes clears IsSignatureSaved, and every change to
    /// IsSignatureSaved refreshes both commands.
    /// </summary>
    protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName == nameof(SelectedSignatureBytes))
        {
            IsSignatureSaved = false;
        }

        if (propertyName == nameof(IsSignatureSaved))
        {
            EvaluateIfCommandsCanExecute();
        }
    }

    protected override async Task OnPageAppearing()
    {
        await LoadSignatures();
    }

    /// <summary>
    /// The bytes are cleared first, which also clears IsSignatureSaved, and then the flag is set
    /// back to true. A user with no stored signature, or whose download fails, thus starts with
    /// neither Save nor Delete enabled.
    /// </summary>
    private async Task SelectSignature(JSAUser user)
    {
        SelectedSignature = user;
        SelectedSignatureBytes = null;
        IsSignatureSaved = true;

        if (!string.IsNullOrWhiteSpace(SelectedSignature.SignatureFile))
        {
            SelectedSignatureBytes = await TryToGetBytesFromDataProvider();
            // The pad is shown only when non-empty bytes came back. Setting the bytes cleared the
            // saved flag again, so the next line restores it and Delete is enabled.
            IsShowSignaturePad = SelectedSignatureBytes != null && SelectedSignatureBytes.Length > 0;
            IsSignatureSaved = true;
        }
        else
        {
            IsShowSignaturePad = false;
        }

        // The same instance is passed on, so the single-signature page works on these selection
        // properties.
        await Routing.EditSingleSignature(this);
    }

    private bool CanSaveSignature()
    {
        return !IsSignatureSaved && SelectedSignatureBytes is not null;
    }

    private async Task SaveSignature()
    {
        // IsBusy is reset on both the failure path and the success path.
        IsBusy = true;
        if (!await TryToSaveSignatureInDataProvider())
        {
            await _DialogService.DisplayAlert(AppResources.TitleErrorSaveSignature, string.Empty, AppResources.BtnOK);

            IsBusy = false;
            return;
        }

        // The confirmation alert is shown only after GoBack completes.
        await Routing.GoBack();
        await _DialogService.DisplayAlert(AppResources.TitleSaveSignature, string.Empty, AppResources.BtnOK);

        IsBusy = false;
    }

    private bool CanDeleteSignature()
    {
        return IsSignatureSaved && SelectedSignatureBytes is not null;
    }

    private async Task DeleteSignature()
    {
        IsBusy = true;
        if (!await TryToDeleteSignatureFromDataProvider())
        {
            await _DialogService.DisplayAlert(AppResources.TitleErrorDeleteSignature, string.Empty, AppResources.BtnOK);
            IsBusy = false;
            return;
        }

        await Routing.GoBack();
        await _DialogService.DisplayAlert(AppResources.TitleSuccessDeleteSignature, string.Empty, AppResources.BtnOK);
        IsBusy = false;
    }

    /// <summary>
    /// The list is cleared before the fetch, so a failed or empty result leaves it empty rather
    /// than showing the previous topic's users.
    /// </summary>
    private async Task LoadSignatures()
    {
        Signatures.Clear();
        var topicUsers = await TryToGetTopicUsersFromDataProvider();
        if (topicUsers is null || topicUsers.Count == 0)
        {
            return;
        }

        topicUsers.ForEach(x => Signatures.Add(x));
    }

    /// <summary>
    /// A null Topic or a provider error is caught and returns null, which LoadSignatures treats as
    /// no users.
    /// </summary>
    private async Task<List<JSAUser>> TryToGetTopicUsersFromDataProvider()
    {
        try
        {
            return await DataProvider.GetTopicUsers(Topic.TopicId);
        }
        catch { return null; }
    }

    private void EvaluateIfCommandsCanExecute()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SaveSignatureCommand.NotifyCanExecuteChanged();
            DeleteSignatureCommand.NotifyCanExecuteChanged();
        });
    }

    private async Task<byte[]> TryToGetBytesFromDataProvider()
    {
        try
        {
            return await DataProvider.GetPhotoBytes(SelectedSignature.SignatureFile);
        }
        catch { return null; }
    }

    private async Task<bool> TryToSaveSignatureInDataProvider()
    {
        try
        {
            // Sends the current bytes, whether newly drawn or loaded, together with the topic id
            // and the selected user's id.
            return await DataProvider.SaveSignature(Topic.TopicId, SelectedSignature.UserId, SelectedSignatureBytes);
        }
        catch (Exception ex) { return false; }
    }

    private async Task<bool> TryToDeleteSignatureFromDataProvider()
    {
        try
        {
            return await DataProvider.DeleteSignature(Topic.TopicId, SelectedSignature.UserId);
        }
        catch { return false; }
    }
}
