/*
 * Lets the user edit the view model's photo in one image editor page and writes the edited result
 * back. The start command loads the editor from PhotoBytes and pushes it on the UI dispatcher.
 * When the editor reports a save, the file at the reported location is read into PhotoBytes and
 * then deleted, and the editor is popped. The editor page is created once in the constructor and
 * reused for every edit, so its save handler is attached only once.
 */
namespace SafetyJSA.Views;

using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls.Xaml;
using Quararel.Maui.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AddEditPhotoPage : ContentPage
{
    private ImageEditorPage? _EditorPage;

    public IAsyncRelayCommand StartEditingPhotoCommand { get; }

    private ViewModels.Photo.AddEditPhotoViewModel VM => (ViewModels.Photo.AddEditPhotoViewModel)BindingContext;

    public AddEditPhotoPage()
    {
        StartEditingPhotoCommand = new AsyncRelayCommand(StartEditingPhoto);
        InitializeComponent();

        _EditorPage = CreateEditorPage();
    }

    private ImageEditorPage CreateEditorPage()
    {
        ImageEditorPage editorPage = new();
        editorPage.ImageEditorSave += EditorPage_ImageEditorSave;

        return editorPage;
    }

    private void EditorPage_ImageEditorSave(object? sender, ImageEditorSaveEventArgs e)
    {
        // Local save path
        if (File.Exists(e.Location))
        {
            // Reread edited image and display it
            VM.PhotoBytes = File.ReadAllBytes(e.Location);

            // Delete cached file
            DeleteTemporaryFile(e.Location);
        }

        // The editor is closed even when no file exists at the reported location, so the page is
        // popped whether or not the photo changed.
        ClosePhotoEditor();
    }

    private void ClosePhotoEditor()
    {
        // Popping is queued on the dispatcher and any navigation failure is swallowed, so the save
        // handler returns without waiting for it.
        Dispatcher.Dispatch(async () =>
        {
            try
            {
                await Navigation.PopAsync();
            }
            catch
            {
                // do nothing
            }
        });
    }

    private void DeleteTemporaryFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }

        try
        {
            File.Delete(filePath);
        }
        catch
        {
            // ignore if can't clean
        }
    }

    private Task StartEditingPhoto()
    {
        // The returned task completes only when the dispatched work finishes. It faults if iOS
        // write permission is refused or pushing fails, and otherwise succeeds once the editor is
        // pushed.
        TaskCompletionSource<object?> tcs = new();

        //note: this call is async and occurs after this method returns
        Dispatcher.Dispatch(async () =>
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            {
                var cameraStatus = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.StorageWrite>();
                if (cameraStatus != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                {
                    tcs.SetException(new Exception("Write permission is required so we can save your edited images to your library."));
                    return;
                }
            }

            try
            {
                // Each time the source is read, the factory opens a new MemoryStream over the
                // current bytes. PhotoBytes must be non-null at this point.
                _EditorPage!.ImageSource = ImageSource.FromStream(() => new MemoryStream(VM.PhotoBytes!));
                await Navigation.PushAsync(_EditorPage);

                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }
}
