using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Layouts;
using Quararel.Maui.Helpers;
using Quararel.Maui.Pages;

namespace Quararel.Maui.Controls;

/// <summary>
/// Takes a photo with the camera or picks one from the gallery (MAUI's MediaPicker). Without
/// <see cref="AutoCropSinglePhoto"/> a single new photo opens in the <see cref="ImageEditorPage"/>
/// and is kept when the editor saves; otherwise photos are cropped and resized to 600 x 540 (long x
/// short edge, JPEG quality 75). The result goes to <see cref="ImageBytes"/>, or is added to
/// <see cref="ImagesBytes"/> when <see cref="UseMultiplePhotos"/> is set.
/// </summary>
public partial class PhotoPicker : PrimaryControlBase
{
    const int LongEdgeSize = 600;
    const int ShortEdgeSize = 540;
    const int JpegQuality = 75;

    public static readonly BindableProperty ImageBytesProperty =
        BindableProperty.Create(nameof(ImageBytes), typeof(byte[]), typeof(PhotoPicker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((PhotoPicker)b).ShowImage((byte[])n));

    public static readonly BindableProperty ImagesBytesProperty =
        BindableProperty.Create(nameof(ImagesBytes), typeof(IList<byte[]>), typeof(PhotoPicker),
            defaultValueCreator: b => new ObservableCollection<byte[]>());

    public static readonly BindableProperty UseMultiplePhotosProperty =
        BindableProperty.Create(nameof(UseMultiplePhotos), typeof(bool), typeof(PhotoPicker), false);

    public static readonly BindableProperty MaxImageCountProperty =
        BindableProperty.Create(nameof(MaxImageCount), typeof(int), typeof(PhotoPicker), 6);

    public static readonly BindableProperty AutoCropSinglePhotoProperty =
        BindableProperty.Create(nameof(AutoCropSinglePhoto), typeof(bool), typeof(PhotoPicker), false);

    public static readonly BindableProperty SaveCameraImagesToGalleryProperty =
        BindableProperty.Create(nameof(SaveCameraImagesToGallery), typeof(bool), typeof(PhotoPicker), true);

    public static readonly BindableProperty IsGalleryButtonShownProperty =
        BindableProperty.Create(nameof(IsGalleryButtonShown), typeof(bool), typeof(PhotoPicker), true);

    public static readonly BindableProperty ButtonLayoutDirectionProperty =
        BindableProperty.Create(nameof(ButtonLayoutDirection), typeof(FlexDirection), typeof(PhotoPicker), FlexDirection.Column);

    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(PhotoPicker), null);

    public static readonly BindableProperty IsBusyProperty =
        BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(PhotoPicker), false);

    public static readonly BindableProperty ErrorMessageProperty =
        BindableProperty.Create(nameof(ErrorMessage), typeof(string), typeof(PhotoPicker), string.Empty);

    /// <summary>The single photo, shown by the control.</summary>
    public byte[] ImageBytes
    {
        get => (byte[])GetValue(ImageBytesProperty);
        set => SetValue(ImageBytesProperty, value);
    }

    /// <summary>Receives each new photo when UseMultiplePhotos is set; the control does not show them.</summary>
    public IList<byte[]> ImagesBytes
    {
        get => (IList<byte[]>)GetValue(ImagesBytesProperty);
        set => SetValue(ImagesBytesProperty, value);
    }

    public bool UseMultiplePhotos
    {
        get => (bool)GetValue(UseMultiplePhotosProperty);
        set => SetValue(UseMultiplePhotosProperty, value);
    }

    /// <summary>The most photos ImagesBytes may hold.</summary>
    public int MaxImageCount
    {
        get => (int)GetValue(MaxImageCountProperty);
        set => SetValue(MaxImageCountProperty, value);
    }

    public bool AutoCropSinglePhoto
    {
        get => (bool)GetValue(AutoCropSinglePhotoProperty);
        set => SetValue(AutoCropSinglePhotoProperty, value);
    }

    /// <summary>
    /// Keeps a copy of every camera photo, as taken, in the device's pictures folder.
    /// </summary>
    public bool SaveCameraImagesToGallery
    {
        get => (bool)GetValue(SaveCameraImagesToGalleryProperty);
        set => SetValue(SaveCameraImagesToGalleryProperty, value);
    }

    public bool IsGalleryButtonShown
    {
        get => (bool)GetValue(IsGalleryButtonShownProperty);
        set => SetValue(IsGalleryButtonShownProperty, value);
    }

    /// <summary>How the header and the Camera and Gallery buttons line up.</summary>
    public FlexDirection ButtonLayoutDirection
    {
        get => (FlexDirection)GetValue(ButtonLayoutDirectionProperty);
        set => SetValue(ButtonLayoutDirectionProperty, value);
    }

    public ImageSource ImageSource
    {
        get => (ImageSource)GetValue(ImageSourceProperty);
        private set => SetValue(ImageSourceProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        private set => SetValue(IsBusyProperty, value);
    }

    public string ErrorMessage
    {
        get => (string)GetValue(ErrorMessageProperty);
        private set => SetValue(ErrorMessageProperty, value);
    }

    /// <summary>A second tap while one of these runs does nothing.</summary>
    public IAsyncRelayCommand UseCameraCommand { get; }

    public IAsyncRelayCommand UseGalleryCommand { get; }

    ImageEditorPage _EditorPage;

    public PhotoPicker()
    {
        UseCameraCommand = new AsyncRelayCommand(() => WhileBusy(UseCamera));
        UseGalleryCommand = new AsyncRelayCommand(() => WhileBusy(UseGallery));

        InitializeComponent();
    }

    void ShowImage(byte[] bytes) =>
        ImageSource = bytes == null ? null : ImageSource.FromStream(() => new MemoryStream(bytes));

    async Task WhileBusy(Func<Task> work)
    {
        // The limit counts only in multiple mode; a single photo is simply replaced.
        if (UseMultiplePhotos && ImagesBytes.Count >= MaxImageCount)
        {
            ErrorMessage = $"Maximum number of images ({MaxImageCount}) already selected.";
            return;
        }

        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    async Task UseCamera()
    {
        if (!MediaPicker.Default.IsCaptureSupported)
        {
            ErrorMessage = "Permission to camera is not granted or no camera is available";
            return;
        }

        var photo = await MediaPicker.Default.CapturePhotoAsync();
        if (photo == null)
        {
            ErrorMessage = "Photo returned from camera was not found.";
            return;
        }

        var bytes = await ReadAll(photo);
        if (SaveCameraImagesToGallery)
        {
            var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create);
            await File.WriteAllBytesAsync(Path.Combine(pictures, $"{Guid.NewGuid()}.jpg"), bytes);
        }

        await AddPhotos(new List<byte[]> { bytes });
    }

    async Task UseGallery()
    {
        var files = UseMultiplePhotos
            ? await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions { Title = "Select one or more photos", SelectionLimit = MaxImageCount - ImagesBytes.Count })
            : new List<FileResult> { await MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions { Title = "Select a photo" }) };

        var photos = new List<byte[]>();
        foreach (var file in files?.Where(x => x != null) ?? Enumerable.Empty<FileResult>())
            photos.Add(await ReadAll(file));

        if (photos.Count == 0)
        {
            ErrorMessage = "Nothing returned from the gallery.";
            return;
        }

        await AddPhotos(photos);
    }

    /// <summary>
    /// One photo without auto crop goes to the editor. Otherwise every photo is auto-cropped and
    /// kept, in multiple mode only until MaxImageCount is reached.
    /// </summary>
    async Task AddPhotos(List<byte[]> photos)
    {
        if (photos.Count == 1 && !AutoCropSinglePhoto)
        {
            await StartPhotoEditor(photos[0]);
            return;
        }

        foreach (var photo in photos)
        {
            if (UseMultiplePhotos && ImagesBytes.Count >= MaxImageCount)
                break;

            using var upright = ImageTools.DecodeUpright(photo);
            using var cropped = ImageTools.CropAndResize(upright, LongEdgeSize, ShortEdgeSize);
            Keep(ImageTools.ToJpeg(cropped, JpegQuality));
        }
    }

    void Keep(byte[] photo)
    {
        if (UseMultiplePhotos)
            ImagesBytes.Add(photo);
        else
            ImageBytes = photo;
    }

    /// <summary>Returns once the editor is open; the photo is kept when the editor saves.</summary>
    async Task StartPhotoEditor(byte[] photo)
    {
        if (_EditorPage == null)
        {
            _EditorPage = new ImageEditorPage();
            _EditorPage.ImageEditorSave += EditorPage_ImageEditorSave;
        }

        _EditorPage.ImageSource = ImageSource.FromStream(() => new MemoryStream(photo));
        await Navigation.PushAsync(_EditorPage);
    }

    void EditorPage_ImageEditorSave(object sender, ImageEditorSaveEventArgs e)
    {
        if (File.Exists(e.Location))
        {
            Keep(File.ReadAllBytes(e.Location));
            try
            {
                File.Delete(e.Location);
            }
            catch
            {
                // A leftover temporary file must not stop the save.
            }
        }

        Dispatcher.Dispatch(async () =>
        {
            try
            {
                await Navigation.PopAsync();
            }
            catch
            {
                // Nothing to close.
            }
        });
    }

    /// <summary>MediaPicker hands over a file it has already copied to the device.</summary>
    static Task<byte[]> ReadAll(FileResult file) => File.ReadAllBytesAsync(file.FullPath);
}
