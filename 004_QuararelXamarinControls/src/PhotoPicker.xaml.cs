using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Quararel.Xamarin.Extensions;
using Quararel.Xamarin.Pages;
using NativeMedia;

namespace Quararel.Xamarin.Controls {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class PhotoPicker : PrimaryControlBase {

    #region Constructors

    public PhotoPicker() {
      ImageSources = new ObservableCollection<ImageSource>();
      DeletePhotoCommand = new AsyncCommand<ImageSource>(DeletePhoto);
      PhotoSelectedCommand = new AsyncCommand<ImageSource>(PhotoSelected);
      // Disallowing multiple executions keeps a second tap from launching the camera or gallery
      // while one is already running.
      UseCameraCommand = new AsyncCommand(UseCamera, allowsMultipleExecutions: false);
      UseGalleryCommand = new AsyncCommand(UseGallery, allowsMultipleExecutions: false);

      InitializeComponent();

      // One editor page is created and reused for every edit, so its Save handler is attached only
      // once.
      _EditorPage = CreateEditorPage();
      // Property-changed callbacks do not run for default values, so the display flags are set
      // once here.
      SetShowFlags();
    }

    private ImageEditorPage CreateEditorPage() {
      var editor = new ImageEditorPage();
      editor.ImageEditorSave += EditorPage_ImageEditorSave;

      // These bindings use this control as their source, so the editor follows the control's
      // settings.
      editor.SetBinding(ImageEditorPage.ShowDescriptionProperty, new Binding("ShowDescriptionInEditor", BindingMode.Default, source: this));
      editor.SetBinding(ImageEditorPage.DescriptionMaxLengthProperty, new Binding("DescriptionMaxLength", BindingMode.Default, source: this));

      return editor;
    }

    #endregion

    #region Bindable Properties

    /// <summary>
    /// Control binds with this property to display single photo
    /// </summary>
    public ImageSource ImageSource { get { return (ImageSource)GetValue(ImageSourceProperty); } set { SetValue(ImageSourceProperty, value); } }

    /// <summary>
    /// Control binds with this property to display multiple photos
    /// </summary>
    public ObservableCollection<ImageSource> ImageSources { get { return (ObservableCollection<ImageSource>)GetValue(ImageSourcesProperty); } set { SetValue(ImageSourcesProperty, value); } }

    /// <summary>
    /// Photos are cropped and resized to a rectangle. The Long Edge is the long side of the rectagle and the Short Edge is the short side.
    /// </summary>
    public int LongEdgeSize { get { return (int)GetValue(LongEdgeSizeProperty); } set { SetValue(LongEdgeSizeProperty, value); } }

    /// <summary>
    /// See LongEdgeSize
    /// </summary>
    public int ShortEdgeSize { get { return (int)GetValue(ShortEdgeSizeProperty); } set { SetValue(ShortEdgeSizeProperty, value); } }

    static void ImageBytesPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      var control = (PhotoPicker)bindable;
      // A null value clears the single displayed image.
      if (newValue == null) {
        control.ImageSource = null;
        return;
      }
      var newBytes = (Byte[])newValue;
      var newStream = new MemoryStream(newBytes);

      control.ImageSource = ImageSource.FromStream(() => newStream);
    }

    /// <summary>
    /// If UserMultiplePhotos is false and you bind to this property, it will be displayed.
    /// </summary>
    public byte[] ImageBytes { get { return (byte[])GetValue(ImageBytesProperty); } set { SetValue(ImageBytesProperty, value); } }

    static void ImagesBytesPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      var control = bindable as PhotoPicker;

      // Only an ObservableCollection raises change events. The old collection is unhooked so it no
      // longer refreshes the thumbnails, and a plain Collection is shown only when it is assigned
      // or changed through this control.
      var oldCollection = oldValue as ObservableCollection<byte[]>;
      if (oldCollection != null) {
        oldCollection.CollectionChanged -= control.ImagesBytes_CollectionChanged;
      }

      var newCollection = newValue as ObservableCollection<byte[]>;
      if (newCollection != null) {
        newCollection.CollectionChanged += control.ImagesBytes_CollectionChanged;
      }

      control.UpdateImageSources();
    }

    /// <summary>
    /// If UserMultiplePhotos is true and you bind to this, the images will be displayed.
    /// </summary>
    public Collection<byte[]> ImagesBytes { get { return (Collection<byte[]>)GetValue(ImagesBytesProperty); } set { SetValue(ImagesBytesProperty, value); } }

    static void UseMultiplePhotosPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      ((PhotoPicker)bindable).SetShowFlags();
    }

    public bool UseMultiplePhotos { get { return (bool)GetValue(UseMultiplePhotosProperty); } set { SetValue(UseMultiplePhotosProperty, value); } }

    static void DisplaySelectedPhotosPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      ((PhotoPicker)bindable).SetShowFlags();
    }

    public bool DisplaySelectedPhotos { get { return (bool)GetValue(DisplaySelectedPhotosProperty); } set { SetValue(DisplaySelectedPhotosProperty, value); } }


    /// <summary>
    /// This property limits the number of images that users can add when UseMultiplePhotos is set to true.
    /// </summary>
    public int MaxImageCount { get { return (int)GetValue(MaxImageCountProperty); } set { SetValue(MaxImageCountProperty, value); } }

    public string OriginalPhotoAlbumName { get { return (string)GetValue(OriginalPhotoAlbumNameProperty); } set { SetValue(OriginalPhotoAlbumNameProperty, value); } }

    public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } private set { SetValue(IsBusyProperty, value); } }

    public bool ShowSingleImage { get { return (bool)GetValue(ShowSingleImageProperty); } private set { SetValue(ShowSingleImageProperty, value); } }

    public bool ShowMultipleImages { get { return (bool)GetValue(ShowMultipleImagesProperty); } private set { SetValue(ShowMultipleImagesProperty, value); } }

    /// <summary>
    /// When displaying single or multiple image sources, this property sets the FlexDirection of the buttons used to delete and select.
    /// </summary>
    public FlexDirection ButtonLayoutDirection { get { return (FlexDirection)GetValue(ButtonLayoutDirectionProperty); } set { SetValue(ButtonLayoutDirectionProperty, value); } }

    /// <summary>
    /// When displaying single or multiple image sources, this property sets the FlexJustify of the buttons used to delete and select.
    /// </summary>
    public FlexJustify JustifyButtons { get { return (FlexJustify)GetValue(JustifyButtonsProperty); } set { SetValue(JustifyButtonsProperty, value); } }

    /// <summary>
    /// A function that will execute to confirm the user really wants to delete a photo.
    /// </summary>
    public Func<Task<bool>> ConfirmDeletePhotoFunc { get { return (Func<Task<bool>>)GetValue(ConfirmDeletePhotoFuncProperty); } set { SetValue(ConfirmDeletePhotoFuncProperty, value); } }

    /// <summary>
    /// Allows the user to use the camera.
    /// </summary>
    public bool IsCameraButtonShown { get { return (bool)GetValue(IsCameraButtonShownProperty); } set { SetValue(IsCameraButtonShownProperty, value); } }

    /// <summary>
    /// Allows the user to use the gallery on their phone.
    /// </summary>
    public bool IsGalleryButtonShown { get { return (bool)GetValue(IsGalleryButtonShownProperty); } set { SetValue(IsGalleryButtonShownProperty, value); } }

    static void ShowDescriptionInEditorPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      (bindable as PhotoPicker).SetupDescriptionBinding();
    }

    /// <summary>
    /// If true, the user will be able to enter a description in the photo editor screen.
    /// </summary>
    public bool ShowDescriptionInEditor { get { return (bool)GetValue(ShowDescriptionInEditorProperty); } set { SetValue(ShowDescriptionInEditorProperty, value); } }

    /// <summary>
    /// If ShowDescriptionInEditor is true, but you don't bind to ths property, you probably want to set it in code before you handle the Save event as this property will be set with whatever user has input on the photo image editor page.
    /// </summary>
    public string DescriptionFromEditor { get { return (string)GetValue(DescriptionFromEditorProperty); } set { SetValue(DescriptionFromEditorProperty, value); } }

    /// <summary>
    /// If ShowDescriptionInEditor is true, This property will set the max length the user can input in the descprition box on the photo editor.
    /// </summary>
    public int DescriptionMaxLength { get { return (int)GetValue(DescriptionMaxLengthProperty); } set { SetValue(DescriptionMaxLengthProperty, value); } }

    /// <summary>
    /// If -1, no photo is currently selected. If >= 0, if indicates the ImageSource selected from ImageSources.
    /// </summary>
    public int SelectedPhotoIndex { get { return (int)GetValue(SelectedPhotoIndexProperty); } set { SetValue(SelectedPhotoIndexProperty, value); } }

    /// <summary>
    /// If true, new photos are cropped and resized automatically and the user will not see the image editor when adding them.
    /// </summary>
    public bool AutoCropSinglePhoto { get { return (bool)GetValue(AutoCropSinglePhotoProperty); } set { SetValue(AutoCropSinglePhotoProperty, value); } }

    /// <summary>
    /// When taking photos using the camera, should they be saved to the local gallery?
    /// </summary>
    public bool SaveCameraImagesToGallery { get { return (bool)GetValue(SaveCameraImagesToGalleryProperty); } set { SetValue(SaveCameraImagesToGalleryProperty, value); } }

    #endregion

    #region Properties

    public IAsyncCommand<ImageSource> DeletePhotoCommand { get; }

    public IAsyncCommand<ImageSource> PhotoSelectedCommand { get; }

    public IAsyncCommand UseCameraCommand { get; }

    public IAsyncCommand UseGalleryCommand { get; }

    #endregion

    #region Fields

    private readonly ImageEditorPage _EditorPage;
    private ImageSource _CurrentlySelectedImage;

    #endregion

    #region Commands

    #region Delete Selected Photo

    async Task DeletePhoto(ImageSource imageSource) {
      if (imageSource == null) return;

      if (ConfirmDeletePhotoFunc != null) {
        var result = await ConfirmDeletePhotoFunc.Invoke();
        if (result == false) return;
      }

      var index = ImageSources.IndexOf(imageSource);
      if (index < 0) return;
      // ImageSources is rebuilt in the same order as ImagesBytes, so an index found in one is used
      // for the other. This guard covers the case where a rebuild posted to the main thread has
      // not yet run and the two lists differ in length.
      if (ImagesBytes.Count <= index) return;

      // When ImagesBytes is an ObservableCollection, this removal also triggers UpdateImageSources
      // through CollectionChanged. The explicit call below covers a plain Collection, which raises
      // no change events.
      ImagesBytes.RemoveAt(index);
      UpdateImageSources();
    }

    #endregion

    #region Photo Selected

    async Task PhotoSelected(ImageSource imageSource) {
      if (imageSource == null) return;

      // Remembering the selected image makes the next editor save replace this photo instead of
      // adding a new one.
      _CurrentlySelectedImage = imageSource;
      var newIndex = ImageSources.IndexOf(_CurrentlySelectedImage);
      SelectedPhotoIndex = newIndex;
      var newBytes = ImagesBytes[newIndex];
      var newStream = new MemoryStream(newBytes);
      var newImage = ImageSource.FromStream(() => newStream);
      try {
        await StartPhotoEditor(newImage);
      }
      catch (Exception ex) {
        ErrorMessage = ex.Message;
        // Clearing the selection keeps a later save from overwriting this photo after the editor
        // failed to open.
        _CurrentlySelectedImage = null;
      }
    }

    #endregion

    #region UseCamera

    async Task UseCamera() {
      // The limit applies only with multiple photos, because a single photo is simply replaced.
      if (UseMultiplePhotos && ImageSources.Count >= MaxImageCount) {
        ErrorMessage = $"Maximum number of images ({MaxImageCount}) already selected.";
        return;
      }

      using (ShowBusyWhileExecuting()) {
        ErrorMessage = string.Empty;
        // A new capture is never a replacement, so the selection is cleared before the editor can
        // open.
        _CurrentlySelectedImage = null;

        try {
          var hasPermission = MediaGallery.CheckCapturePhotoSupport();

          if (hasPermission == false) {
            ErrorMessage = "Permission to camera is not granted or no camera is available";
            return;
          }

          if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted) {
            ErrorMessage = "Camera permission is required";
            return;
          }

          using (var photo = await MediaGallery.CapturePhotoAsync()) {
            if (photo == null) {
              ErrorMessage = "Photo returned from camera was not found.";
              return;
            }

            if (SaveCameraImagesToGallery) {
              if (await Permissions.RequestAsync<SaveMediaPermission>() == PermissionStatus.Granted) {
                var stream = await photo.OpenReadAsync();
                // A new GUID name keeps saved photos from overwriting each other in the gallery.
                await MediaGallery.SaveAsync(MediaFileType.Image, stream, $"{Guid.NewGuid()}.jpg");
              }
            }

            // Without auto crop, the command returns once the editor is open. The edited photo is
            // stored later by EditorPage_ImageEditorSave, and the busy scope has already ended by
            // then.
            if (AutoCropSinglePhoto == false) {
              await StartPhotoEditor(photo);
              return;
            }

            var autoCroppedBytes = await AutoCropPhoto(photo);

            if (UseMultiplePhotos) {
              AddToImagesBytes(autoCroppedBytes);
              return;
            }

            ImageBytes = autoCroppedBytes;
            return;
          }
        }
        catch (Exception ex) {
          ErrorMessage = ex.Message;
          return;
        }
      }
    }

    #endregion

    #region UseGallery

    /// <summary>
    /// Picks photos from the gallery using the media plugin.
    /// </summary>
    async Task PickMultipleFromGalleryOnOldIos() {
      try {
        if (CrossMedia.Current.IsPickPhotoSupported == false) {
          ErrorMessage = "Permission is not granted to photos or they are not supported";
          IsBusy = false;
          return;
        }

        ErrorMessage = string.Empty;

        var options = new Plugin.Media.Abstractions.PickMediaOptions {
          PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
        };

        // Only the free slots are offered, so with MaxImageCount 5 and 2 photos shown the picker
        // allows 3.
        var remainingImages = MaxImageCount - ImageSources.Count;
        var multipleOptions = new Plugin.Media.Abstractions.MultiPickerOptions {
          MaximumImagesCount = remainingImages,
          AlbumSelectTitle = $"Pick up to {remainingImages} photos",
        };

        // this plugin for ios gets around the limitation in File Picker of only selecting one image (at least on some older devices)
        var mediaFiles = await CrossMedia.Current.PickPhotosAsync(options, multipleOptions);

        if (mediaFiles == null || mediaFiles.Count <= 0) {
          ErrorMessage = "No photos were returned from the gallery or they were not found.";
          return;
        }

        // One picked photo without auto crop goes to the editor. Any other case auto crops every
        // photo without showing the editor.
        if (mediaFiles.Count == 1 && AutoCropSinglePhoto == false) {
          await StartPhotoEditor(new OldIosPhoto(mediaFiles[0]));
          return;
        }

        var bytesList = new List<byte[]>();
        foreach (var mf in mediaFiles) {
          // Adding stops at the cap, counting both existing and newly cropped photos. With
          // MaxImageCount 5, 3 shown and 4 picked, 2 are added.
          if (ImageSources.Count + bytesList.Count >= MaxImageCount) break;

          bytesList.Add(await AutoCropPhoto(new OldIosPhoto(mf)));
        }

        if (bytesList.Any()) {
          AddToImagesBytes(bytesList);
        }
      }
      catch (Exception ex) {
        ErrorMessage = ex.Message;
      }
    }


    async Task ProcessFilesFromGallery(IMediaFile[] files) {
      if (files == null || files.Length == 0) {
        ErrorMessage = "Nothing returned from the gallery.";
        return;
      }

      // This rejects the whole batch only when it exceeds MaxImageCount by itself. The loop below
      // trims to the free slots, so with MaxImageCount 5, 3 photos shown and 4 picked, 2 are added
      // and 2 are dropped.
      if (files.Length > MaxImageCount) {
        ErrorMessage = "No images were added. A maximum of " + MaxImageCount.ToString() + " photos may be added at a time.";
        return;
      }

      byte[] autoCroppedBytes;

      // In single photo mode only the first picked file is used.
      if (UseMultiplePhotos == false) {
        // only one image from device's gallery, but UseMultiplePhotos is false
        if (AutoCropSinglePhoto == false) {
          await StartPhotoEditor(files[0]);
          return;
        }

        autoCroppedBytes = await AutoCropPhoto(files[0]);
        ImageBytes = autoCroppedBytes;
        return;
      }

      // if one image from device gallery and auto crop option...
      if (files.Length == 1 && AutoCropSinglePhoto == false) {
        await StartPhotoEditor(files[0]);
        return;
      }

      // if UseMultiplePhotos is true autoCrop single photo is true and user only selected one image
      // or autoCrop sinlge photo is false and the user can get to the photo editor using the thumbnail/image source
      // or we have multiple images to add... in any case, autocrop all the image files from gallery
      var bytesList = new List<byte[]>();
      foreach (var file in files) {
        if (ImageSources.Count + bytesList.Count >= MaxImageCount) break;

        bytesList.Add(await AutoCropPhoto(file));
      }

      if (bytesList.Any()) {
        AddToImagesBytes(bytesList);
      }
    }

    #endregion

    #endregion

    #region Event Handlers

    void EditorPage_ImageEditorSave(object sender, ImageEditorSaveEventArgs e) {
      using (ShowBusyWhileExecuting()) {
        var fileExists = File.Exists(e.Location);

        if (ShowDescriptionInEditor == true) {
          // The description is copied before the editor closes, so it is set even when
          // DescriptionFromEditor is not bound.
          DescriptionFromEditor = _EditorPage.Description;
        }

        if (UseMultiplePhotos == false) {
          if (fileExists) ImageBytes = File.ReadAllBytes(e.Location);
          // The temporary file is deleted and the editor closed even when no file was written.
          DeleteTemporaryFile(e.Location);
          ClosePhotoEditor();
          return;
        }

        // A null _CurrentlySelectedImage means the editor was opened for a new photo, so the
        // result is appended. A non-null one means an existing thumbnail was edited, so its bytes
        // are replaced in place.
        if (fileExists && _CurrentlySelectedImage == null) {
          AddToImagesBytes(File.ReadAllBytes(e.Location));
        }

        if (fileExists && _CurrentlySelectedImage != null) {
          // This lookup needs the selected ImageSource to still be in ImageSources. Every rebuild
          // in UpdateImageSources creates new ImageSource objects, so the selection only matches
          // while no rebuild has happened since it was made.
          var index = ImageSources.IndexOf(_CurrentlySelectedImage);
          ImagesBytes[index] = File.ReadAllBytes(e.Location);
          _CurrentlySelectedImage = null;
        }

        DeleteTemporaryFile(e.Location);

        ClosePhotoEditor();
      }
    }

    void DeleteTemporaryFile(string filePath) {
      // Deletion failures are swallowed, so a leftover temporary file never blocks a save.
      if (File.Exists(filePath) == false) return;
      try {
        File.Delete(filePath);
      }
      catch { }
    }

    private void ImagesBytes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
      UpdateImageSources();
    }

    #endregion

    #region Functions/Methods

    async Task<byte[]> AutoCropPhoto(IMediaFile photo) {
      using (var stream = await photo.OpenReadAsync()) {
        // A codec is used instead of decoding the stream directly, so that EncodedOrigin is
        // available for orientation.
        using (SKCodec codec = SKCodec.Create(stream)) {
          using (var originalBitmap = SKBitmap.Decode(codec)) {
            // TopLeft means the pixels are already upright. Any other origin is rotated or flipped
            // from the codec before cropping.
            if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft) {
              using var cropped = originalBitmap.CropAndResize(LongEdgeSize, ShortEdgeSize);
              using var memoryStream = new MemoryStream();
              // Auto-cropped photos are stored as JPEG at quality 75, the same as photos prepared
              // for the editor.
              cropped.Encode(SKEncodedImageFormat.Jpeg, 75).SaveTo(memoryStream);
              memoryStream.Seek(0, SeekOrigin.Begin);

              return memoryStream.GetBuffer();
            }
            using var autoCropBytes = originalBitmap.OrientCropAndResize(codec, LongEdgeSize, ShortEdgeSize);
            using var ms = new MemoryStream();
            autoCropBytes.Encode(SKEncodedImageFormat.Jpeg, 75).SaveTo(ms);
            ms.Seek(0, SeekOrigin.Begin);

            return ms.GetBuffer();
          }
        }
      }
    }

    void AddToImagesBytes(byte[] newImage) {
      ImagesBytes.Add(newImage);
      UpdateImageSources();
    }

    void AddToImagesBytes(IEnumerable<byte[]> newImages) {
      newImages.ForEach(x => { ImagesBytes.Add(x); });
      UpdateImageSources();
    }

    private async Task StartPhotoEditor(IMediaFile photo) {
      try {
        using (var stream = await photo.OpenReadAsync()) {
          using (SKCodec codec = SKCodec.Create(stream)) {
            using (var originalBitmap = SKBitmap.Decode(codec)) {
              using (var oriented = originalBitmap.Orient(codec)) {
                using (var encoded = oriented.Encode(SKEncodedImageFormat.Jpeg, 75)) {
                  var newImage = ImageSource.FromStream(() => { return encoded.AsStream(); });
                  await StartPhotoEditor(newImage);
                }
              }
            }
          }
        };
      }
      catch (Exception ex) {
        ErrorMessage = ex.Message;
      }
    }

    private Task StartPhotoEditor(ImageSource image) {
      var tcs = new TaskCompletionSource<object>();
      // Pushing the editor must run on the main thread. The TaskCompletionSource carries success
      // or failure back to the awaiting caller, so its try/catch can report the error. The task
      // completes once the page is pushed, not when editing ends.
      Dispatcher.BeginInvokeOnMainThread(async () => {
        // Storage write permission is requested each time before the editor opens. A refusal fails
        // the returned task instead of opening the page.
        if (await Permissions.RequestAsync<Permissions.StorageWrite>() != PermissionStatus.Granted) {
          tcs.SetException(new Exception($"Write permission is required so we can save your edited images to your library."));
          return;
        }

        try {
          _EditorPage.ImageSource = image;
          await Navigation.PushAsync(_EditorPage);
          tcs.SetResult(null);
          return;
        }
        catch (Exception ex) {
          tcs.SetException(ex);
        }
      });
      return tcs.Task;
    }

    private void SetupDescriptionBinding() {
      if (ShowDescriptionInEditor == false) {
        // With the description turned off, the binding is removed so the editor's description no
        // longer writes back into DescriptionFromEditor.
        _EditorPage.RemoveBinding(ImageEditorPage.DescriptionProperty);
        return;
      }
      // TwoWay lets text typed in the editor flow back to DescriptionFromEditor.
      _EditorPage.SetBinding(ImageEditorPage.DescriptionProperty, new Binding("DescriptionFromEditor", BindingMode.TwoWay, source: this));
    }

    private void ClosePhotoEditor() {
      Dispatcher.BeginInvokeOnMainThread(async () => {
        try {
          // Errors from PopAsync are ignored, for example when there is no page to pop.
          await Navigation.PopAsync();
        }
        catch { }
      });
    }

    void UpdateImageSources() {
      // ImageSources feeds the UI, so it is always rebuilt on the main thread, and always in full
      // so its order matches ImagesBytes.
      if (ImagesBytes == null || ImagesBytes.Count <= 0) {
        Device.BeginInvokeOnMainThread(() => {
          ImageSources.Clear();
        });
        return;
      }

      Device.BeginInvokeOnMainThread(() => {
        ImageSources.Clear();

        foreach (var b in ImagesBytes) {
          // Each image gets its own stream captured by its own lambda.
          var newStream = new MemoryStream(b);
          ImageSources.Add(ImageSource.FromStream(() => newStream));
        }
      });
    }

    void SetShowFlags() {
      // At most one flag is true, and both are false when DisplaySelectedPhotos is false.
      ShowMultipleImages = UseMultiplePhotos && DisplaySelectedPhotos;
      ShowSingleImage = !UseMultiplePhotos && DisplaySelectedPhotos;
    }

    IDisposable ShowBusyWhileExecuting() {
      return new IsBusyDisposable(SetIsBusy);
    }

    void SetIsBusy(bool newValue) {
      IsBusy = newValue;
    }
    #endregion
  }
}
