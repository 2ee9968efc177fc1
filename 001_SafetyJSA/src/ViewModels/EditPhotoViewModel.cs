/*
 * Backs a topic photo screen. On first appearance it downloads the topic's stored picture, and it
 * then lets the user upload a new photo or delete the stored one through IRestService. IsSaved
 * records whether Photo matches the server copy: any change to Photo clears it, and a finished
 * load, upload or delete sets it. Every IsSaved change refreshes both commands, so Upload is
 * enabled only for an unsaved photo and Delete only for a saved one. Service failures come back as
 * null or false rather than exceptions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Quararel.Maui.Services;
using System.Runtime.CompilerServices;

namespace SafetyJSA.ViewModels;

public class EditPhotoViewModel : BaseViewModel
{
    private readonly IRestService _RestService;
    private readonly IDialogService _DialogService;

    public Topic Topic { get; set; }
    private byte[] _Photo;
    private bool _IsSaved;

    public byte[] Photo
    {
        get { return _Photo; }
        set { SetProperty(ref _Photo, value); }
    }

    public bool IsSaved
    {
        get { return _IsSaved; }
        set { SetProperty(ref _IsSaved, value); }
    }

    public IAsyncRelayCommand UploadCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    public EditPhotoViewModel(IRoutingService routing, IVariables variables, IRestService restService, IDialogService dialogService) : base(routing, variables)
    {
        UploadCommand = new AsyncRelayCommand(Upload, CanUpload);
        DeleteCommand = new AsyncRelayCommand(Delete, CanDelete);
        _RestService = restService;
        _DialogService = dialogService;
    }

    /// <summary>
    /// Assigning Photo clears IsSaved, which also refreshes the commands. Code that assigns Photo
    /// must therefore set IsSaved to true afterwards to mark it saved, as LoadPhoto and Delete do.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        if(propertyName == nameof(Photo))
        {
            IsSaved = false;
        }

        if(propertyName == nameof(IsSaved))
        {
            EvaluateIfCommandsCanExecute();
        }
    }

    protected override Task OnPageAppearing()
    {
        return LoadPhoto();
    }

    private async Task LoadPhoto()
    {
        // A Photo already held is kept and not downloaded again, and IsSaved is left as it is.
        if (Photo != null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(Topic?.PictureFile))
        {
            Photo = await TryToLoadPhotoBytesFromService();
        }
        // This runs even when there was no picture or the download returned null. With no photo,
        // both commands stay disabled until Photo is assigned.
        IsSaved = true;
    }

    private bool CanUpload()
    {
        return Topic != null && !IsSaved && Photo != null;
    }

    private async Task Upload()
    {
        if (!await TryToUploadPhotoToService())
        {
            await _DialogService.DisplayAlert(AppResources.TitleUploadFailed, AppResources.MsgUploadFailed, AppResources.BtnOK);
            return;
        }

        IsSaved = true;
        await _DialogService.DisplayAlert(AppResources.TitleUploadPhoto, AppResources.MsgUploadPhoto, AppResources.BtnOK);
    }

    private bool CanDelete()
    {
        return Topic != null && IsSaved && Photo != null;
    }

    private async Task Delete()
    {
        // Deletion needs the user's confirmation. If the service call fails, no message is shown
        // and nothing changes.
        if (!await _DialogService.DisplayYesNoAlert(AppResources.TitleDeletePhoto, AppResources.MsgDeletePhoto, AppResources.BtnDelete, AppResources.BtnCancel))
        {
            return;
        }

        if (await TryToDeletePhotoInService())
        {
            await _DialogService.DisplayAlert(AppResources.TitleDeletedPhoto, AppResources.MsgDeletedPhoto, AppResources.BtnOK);
            Topic.PictureFile = string.Empty;
            // Clearing Photo resets IsSaved to false, so the next line sets it back to true.
            Photo = null;
            IsSaved = true;
        }
    }

    private void EvaluateIfCommandsCanExecute()
    {
        // The refresh is queued on the main thread, because IsSaved can change after an await.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UploadCommand.NotifyCanExecuteChanged();
            DeleteCommand.NotifyCanExecuteChanged();
        });
    }

    private async Task<byte[]> TryToLoadPhotoBytesFromService()
    {
        try
        {
            return await _RestService.GetBytes(_RestService.GetPhotoUrl(Topic.PictureFile));
        }
        catch { return null; }
    }

    private async Task< bool> TryToDeletePhotoInService()
    {
        try
        {
            return await _RestService.DeletePhoto(Topic.TopicId);
        }
        catch { return false; }
    }

    private async Task<bool> TryToUploadPhotoToService()
    {
        try
        {
            return await _RestService.UploadPhoto(Topic.TopicId, Photo);
        }
        catch
        {
            return false;
        }
    }
}
