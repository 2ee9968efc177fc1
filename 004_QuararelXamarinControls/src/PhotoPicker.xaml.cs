/*
 * Lets a user add photos from the camera or the device gallery. Each photo is either auto-cropped
 * with SkiaSharp to a LongEdgeSize by ShortEdgeSize JPEG or opened in a shared ImageEditorPage
 * pushed onto the navigation stack. In single mode the result is stored in ImageBytes, whose
 * change callback builds ImageSource. In multiple mode results are appended to ImagesBytes, and
 * UpdateImageSources rebuilds the ImageSources thumbnails from it in the same order, so a position
 * in one is the same position in the other. The editor reports back through its save event, where
 * _CurrentlySelectedImage (set when a thumbnail is tapped, cleared when a new capture or pick
 * starts) decides between replacing a photo and appending one; most failures are caught and shown
 * through ErrorMessage.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Quararel.Xamarin.Converters;
using Quararel.Xamarin.Extensions;
using Quararel.Xamarin.Models;
using Quararel.Xamarin.Pages;
using NativeMedia;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace Quararel.Xamarin.Controls {
    #region Comments

    /// <summary>
    /// A reusable PhotoPicker for solution wide usage.
    /// 
    /// + Supports single and multiple photo capture and selection
    /// + Supports Styling - different default styles applied based on form factor (based on Device.Idiom)
    /// </summary>
    #endregion
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class PhotoPicker : PrimaryControlBase {

		/// <summary>
		/// Ties IsBusy to a using block. Construction raises the flag through the supplied setter
		/// and Dispose lowers it, so every exit from the block clears the busy indicator, including
		/// early returns and exceptions.
		/// </summary>
		private class IsBusyDisposable : IDisposable
		{
			private readonly Action<bool> _BusySetter;

			public IsBusyDisposable(Action<bool> busySetter)
			{
				_BusySetter = busySetter;
				_BusySetter(true);
			}

			public void Dispose()
			{
				_BusySetter(false);
			}
		}

		/// <summary>
		/// Adapts a media plugin file to the IMediaFile shape that AutoCropPhoto and
		/// StartPhotoEditor read. Photos picked through the older iOS path then go through the same
		/// cropping and editing code as NativeMedia results. Dispose releases the wrapped file.
		/// </summary>
		private class OldIosPhoto : IMediaFile, IDisposable
		{
			private readonly Plugin.Media.Abstractions.MediaFile _OldMediaFile;

			public OldIosPhoto(Plugin.Media.Abstractions.MediaFile oldMediaFile)
			{
				// Null is rejected here so the path-based members and OpenReadAsync can use the
				// wrapped file without further checks.
				_OldMediaFile = oldMediaFile ?? throw new ArgumentNullException(nameof(oldMediaFile));
			}

			/// <summary>
			/// Both name parts come from the wrapped file's path. For example, a path ending in
			/// "IMG_1.jpg" gives "IMG_1" here and ".jpg" from Extension.
			/// </summary>
			public string NameWithoutExtension => Path.GetFileNameWithoutExtension(_OldMediaFile.Path);

			public string Extension => Path.GetExtension(_OldMediaFile.Path);

			public string ContentType => "image/jpeg"; // This is needed because old version is much more limited in supporting all possible types.

			public MediaFileType? Type => MediaFileType.Image;

			public void Dispose()
			{
				_OldMediaFile?.Dispose();
			}

			/// <summary>
			/// The plugin hands out its stream synchronously, so it is wrapped in an
			/// already-completed task to fit the async interface.
			/// </summary>
			public Task<Stream> OpenReadAsync()
			{
				return Task.FromResult(_OldMediaFile.GetStream());
			}
		}

    #region Constructors

    public PhotoPicker() {
      // ImageSources and the four commands are created before InitializeComponent because the
      // layout it builds binds to them by name, with this control as source. The command
      // properties raise no change notification, so they have to exist before those bindings are
      // applied.
      ImageSources = new ObservableCollection<ImageSource>();
      DeletePhotoCommand = new AsyncCommand<ImageSource>(DeletePhoto);
      PhotoSelectedCommand = new AsyncCommand<ImageSource>(PhotoSelected);
      // With multiple executions disallowed, the command reports that it cannot execute while a
      // previous run is still awaited. Repeated taps on the camera or gallery button therefore
      // cannot start a second capture or pick.
      UseCameraCommand = new AsyncCommand(UseCamera, allowsMultipleExecutions: false);
      UseGalleryCommand = new AsyncCommand(UseGallery, allowsMultipleExecutions: false);

      InitializeComponent();

      // The editor page is created once and reused for every edit; StartPhotoEditor only swaps its
      // ImageSource before pushing it.
      _EditorPage = CreateEditorPage();
      // Property-changed callbacks fire only when a value changes, so the initial display flags
      // are computed here from the defaults. Single mode with display on gives ShowSingleImage
      // true and ShowMultipleImages false.
      SetShowFlags();
    }

    /// <summary>
    /// Subscribes to the editor's save event and mirrors ShowDescriptionInEditor and
    /// DescriptionMaxLength onto the page by binding, so later changes on the picker reach the
    /// editor. The two-way Description binding is managed separately by SetupDescriptionBinding.
    /// </summary>
    private ImageEditorPage CreateEditorPage() {
      var editor = new ImageEditorPage();
      editor.ImageEditorSave += EditorPage_ImageEditorSave;

      editor.SetBinding(ImageEditorPage.ShowDescriptionProperty, new Binding("ShowDescriptionInEditor", BindingMode.Default, source: this));
      editor.SetBinding(ImageEditorPage.DescriptionMaxLengthProperty, new Binding("DescriptionMaxLength", BindingMode.Default, source: this));

      return editor;
    }

    #endregion

    #region Bindable Properties

		public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(PhotoPicker), null);
		public static readonly BindableProperty ImageSourcesProperty = BindableProperty.Create(nameof(ImageSources), typeof(ObservableCollection<ImageSource>), typeof(PhotoPicker), null);
		/// <summary>
		/// The 600 by 540 defaults are the target size handed to the SkiaSharp crop helpers in
		/// AutoCropPhoto.
		/// </summary>
		public static readonly BindableProperty LongEdgeSizeProperty = BindableProperty.Create(nameof(LongEdgeSize), typeof(int), typeof(PhotoPicker), 600);
		public static readonly BindableProperty ShortEdgeSizeProperty = BindableProperty.Create(nameof(ShortEdgeSize), typeof(int), typeof(PhotoPicker), 540);
		public static readonly BindableProperty ImageBytesProperty = BindableProperty.Create(nameof(ImageBytes), typeof(byte[]), typeof(PhotoPicker), null, BindingMode.OneWay, null, ImageBytesPropertyChanged);
		public static readonly BindableProperty ImagesBytesProperty = BindableProperty.Create(nameof(ImagesBytes), typeof(Collection<byte[]>), typeof(PhotoPicker), null, BindingMode.OneWay, null, ImagesBytesPropertyChanged);
		public static readonly BindableProperty UseMultiplePhotosProperty = BindableProperty.Create(nameof(UseMultiplePhotos), typeof(bool), typeof(PhotoPicker), false, BindingMode.TwoWay, null, UseMultiplePhotosPropertyChanged);
		public static readonly BindableProperty DisplaySelectedPhotosProperty = BindableProperty.Create(nameof(DisplaySelectedPhotos), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay, null, DisplaySelectedPhotosPropertyChanged);
		/// <summary>
		/// The limit is checked before the camera or gallery opens in multiple mode, and it also
		/// caps how many photos from one pick are kept.
		/// </summary>
		public static readonly BindableProperty MaxImageCountProperty = BindableProperty.Create(nameof(MaxImageCount), typeof(int), typeof(PhotoPicker), 6, BindingMode.TwoWay);
		public static readonly BindableProperty OriginalPhotoAlbumNameProperty = BindableProperty.Create(nameof(OriginalPhotoAlbumName), typeof(string), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(PhotoPicker), false, BindingMode.TwoWay);
		public static readonly BindableProperty ShowSingleImageProperty = BindableProperty.Create(nameof(ShowSingleImage), typeof(bool), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty ShowMultipleImagesProperty = BindableProperty.Create(nameof(ShowMultipleImages), typeof(bool), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty ButtonLayoutDirectionProperty = BindableProperty.Create(nameof(ButtonLayoutDirection), typeof(FlexDirection), typeof(PhotoPicker), FlexDirection.Column, BindingMode.TwoWay);
		public static readonly BindableProperty JustifyButtonsProperty = BindableProperty.Create(nameof(JustifyButtons), typeof(FlexJustify), typeof(PhotoPicker), FlexJustify.End, BindingMode.TwoWay);
		public static readonly BindableProperty ConfirmDeletePhotoFuncProperty = BindableProperty.Create(nameof(ConfirmDeletePhotoFunc), typeof(Func<Task<bool>>), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty IsCameraButtonShownProperty = BindableProperty.Create(nameof(IsCameraButtonShown), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay);
		public static readonly BindableProperty IsGalleryButtonShownProperty = BindableProperty.Create(nameof(IsGalleryButtonShown), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay);
		public static readonly BindableProperty ShowDescriptionInEditorProperty = BindableProperty.Create(nameof(ShowDescriptionInEditor), typeof(bool), typeof(PhotoPicker), false, BindingMode.TwoWay, null, ShowDescriptionInEditorPropertyChanged);
		public static readonly BindableProperty DescriptionFromEditorProperty = BindableProperty.Create(nameof(DescriptionFromEditor), typeof(string), typeof(PhotoPicker), null, BindingMode.TwoWay);
		/// <summary>
		/// With int.MaxValue as the default, the editor's description length is effectively
		/// unlimited unless a caller sets a smaller value.
		/// </summary>
		public static readonly BindableProperty DescriptionMaxLengthProperty = BindableProperty.Create(nameof(DescriptionMaxLength), typeof(int), typeof(PhotoPicker), int.MaxValue, BindingMode.TwoWay);
		public static readonly BindableProperty SelectedPhotoIndexProperty = BindableProperty.Create(nameof(SelectedPhotoIndex), typeof(int), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty AutoCropSinglePhotoProperty = BindableProperty.Create(nameof(AutoCropSinglePhoto), typeof(bool), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty SaveCameraImagesToGalleryProperty = BindableProperty.Create(nameof(SaveCameraImagesToGallery), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay);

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

    /// <summary>
    /// This is the single-mode display path. Null clears ImageSource. Otherwise the source is a
    /// factory that opens a new MemoryStream over the same array on every load, so reloading the
    /// image never reads an exhausted stream.
    /// </summary>
    static void ImageBytesPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      var control = (PhotoPicker)bindable;
      if (newValue == null) {
        control.ImageSource = null;
        return;
      }
      var newBytes = (Byte[])newValue;

      control.ImageSource = ImageSource.FromStream(() => new MemoryStream(newBytes));
    }

    /// <summary>
    /// If UserMultiplePhotos is false and you bind to this property, it will be displayed.
    /// </summary>
    public byte[] ImageBytes { get { return (byte[])GetValue(ImageBytesProperty); } set { SetValue(ImageBytesProperty, value); } }

    /// <summary>
    /// Moves the CollectionChanged subscription from the old collection to the new one, so edits
    /// made outside the control refresh the thumbnails, and then rebuilds ImageSources for the new
    /// value. Only an ObservableCollection&lt;byte[]&gt; is watched. A plain
    /// Collection&lt;byte[]&gt; relies on the explicit UpdateImageSources calls that follow the
    /// control's own changes.
    /// </summary>
    static void ImagesBytesPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
      var control = bindable as PhotoPicker;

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

    /// <summary>
    /// Both display toggles feed the same flag computation in SetShowFlags, so changing either one
    /// updates which image area is visible.
    /// </summary>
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

    /// <summary>
    /// Raised and lowered by ShowBusyWhileExecuting around camera, gallery and save work; the
    /// activity indicator binds to it.
    /// </summary>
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

    /// <summary>
    /// Removes the photo behind a thumbnail. An optional confirmation function can cancel the
    /// removal first. The thumbnail's position in ImageSources is then used as the position in
    /// ImagesBytes. That works because UpdateImageSources builds ImageSources from ImagesBytes in
    /// order. An unknown source, or a position past the end of ImagesBytes, leaves everything
    /// unchanged.
    /// </summary>
    async Task DeletePhoto(ImageSource imageSource) {
      if (imageSource == null) return;

      if (ConfirmDeletePhotoFunc != null) {
        var result = await ConfirmDeletePhotoFunc.Invoke();
        if (result == false) return;
      }

      var index = ImageSources.IndexOf(imageSource);
      if (index < 0) return;
      if (ImagesBytes.Count <= index) return;

      ImagesBytes.RemoveAt(index);
      // The rebuild re-creates every thumbnail, so positions after the removed one stay aligned
      // with ImagesBytes.
      UpdateImageSources();
    }

    #endregion

    #region Photo Selected

    /// <summary>
    /// Opens an existing photo for editing. Remembering the tapped source in
    /// _CurrentlySelectedImage is what makes the later save replace this photo rather than append a
    /// new one. The editor receives a fresh image built from the stored bytes, not the thumbnail
    /// source itself.
    /// </summary>
    async Task PhotoSelected(ImageSource imageSource) {
      if (imageSource == null) return;

      _CurrentlySelectedImage = imageSource;
      var newIndex = ImageSources.IndexOf(_CurrentlySelectedImage);
      SelectedPhotoIndex = newIndex;
      var newBytes = ImagesBytes[newIndex];
      var newImage = ImageSource.FromStream(() => new MemoryStream(newBytes));
      try {
        await StartPhotoEditor(newImage);
      }
      catch (Exception ex) {
        // If the editor cannot be shown, for example because storage write permission is refused,
        // the selection is cleared so a later save does not overwrite this photo.
        ErrorMessage = ex.Message;
        _CurrentlySelectedImage = null;
      }
    }

    #endregion

    #region UseCamera

    /// <summary>
    /// The capture runs in steps: a capture support check, a camera permission request, the capture
    /// itself, an optional gallery copy, and then either the editor or auto-crop. An auto-cropped
    /// result goes to ImagesBytes in multiple mode and to ImageBytes otherwise.
    /// </summary>
    async Task UseCamera() {
      // Single mode has no limit because a new photo replaces the old one. In multiple mode with
      // MaxImageCount 6 and six thumbnails shown, the camera is never opened.
      if (UseMultiplePhotos && ImageSources.Count >= MaxImageCount) {
        ErrorMessage = $"Maximum number of images ({MaxImageCount}) already selected.";
        return;
      }

      using (ShowBusyWhileExecuting()) {
        ErrorMessage = string.Empty;
        // Clearing the selection means a photo captured now, if it goes through the editor, is
        // appended rather than replacing a previously tapped thumbnail.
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

            // The gallery copy is written from a fresh read of the captured file under a new GUID
            // name. If save permission is refused, the copy is skipped silently and the photo is
            // still used.
            if (SaveCameraImagesToGallery) {
              if (await Permissions.RequestAsync<SaveMediaPermission>() == PermissionStatus.Granted) {
                using var stream = await photo.OpenReadAsync();
                await MediaGallery.SaveAsync(MediaFileType.Image, stream, $"{Guid.NewGuid()}.jpg");
              }
            }

            if (AutoCropSinglePhoto == false) {
              // StartPhotoEditor decodes the file and re-encodes it into a byte array before it
              // awaits navigation. Disposing the captured photo at the end of this using block
              // therefore does not affect the editor's image.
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
      // Called only by PickFromGallery, in multiple mode on iOS versions below 14. The caller's
      // busy scope also lowers IsBusy when this returns, whichever branch is taken.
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

        // The picker is asked only for the remaining room. For example, MaxImageCount 6 with two
        // thumbnails asks for at most 4 photos.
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

        // A lone photo without auto-crop goes to the editor. With several photos, or with
        // auto-crop on, every photo is cropped automatically and appended.
        if (mediaFiles.Count == 1 && AutoCropSinglePhoto == false) {
          await StartPhotoEditor(new OldIosPhoto(mediaFiles[0]));
          return;
        }

        var bytesList = new List<byte[]>();
        foreach (var mf in mediaFiles) {
          // Capacity is rechecked for each file, counting the photos already collected in this
          // batch as well as the existing thumbnails.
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


    /// <summary>
    /// Routes a gallery result. In single mode the first file goes to the editor or is auto-cropped
    /// into ImageBytes. In multiple mode a lone file without auto-crop goes to the editor, and
    /// anything else is auto-cropped and appended up to the limit.
    /// </summary>
    async Task ProcessFilesFromGallery(IMediaFile[] files) {
      if (files == null || files.Length == 0) {
        ErrorMessage = "Nothing returned from the gallery.";
        return;
      }

      // This compares against the whole limit, not the remaining room, so an oversized pick is
      // rejected entirely. A pick that fits the limit but not the remaining room is trimmed by the
      // loop below.
      if (files.Length > MaxImageCount) {
        ErrorMessage = "No images were added. A maximum of " + MaxImageCount.ToString() + " photos may be added at a time.";
        return;
      }

      byte[] autoCroppedBytes;

      // Only files[0] is used here. The single-mode request in PickFromGallery asks for one photo.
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
      // For example, with MaxImageCount 6, four thumbnails and three picked files, the first two
      // are cropped and the third is dropped, because 4 + 2 reaches 6.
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

    /// <summary>
    /// Receives the editor's result as a file at e.Location, stores its bytes, deletes the file and
    /// pops the editor. It runs inside a busy scope, so the indicator shows while the file is read.
    /// </summary>
    void EditorPage_ImageEditorSave(object sender, ImageEditorSaveEventArgs e) {
      using (ShowBusyWhileExecuting()) {
        var fileExists = File.Exists(e.Location);

        // The description is copied before anything else so a handler reacting to the new image
        // already sees it.
        if (ShowDescriptionInEditor == true) {
          DescriptionFromEditor = _EditorPage.Description;
        }

        // In single mode, assigning ImageBytes triggers ImageBytesPropertyChanged, which rebuilds
        // ImageSource. If the file is missing, the previous image is kept.
        if (UseMultiplePhotos == false) {
          if (fileExists) ImageBytes = File.ReadAllBytes(e.Location);
          DeleteTemporaryFile(e.Location);
          ClosePhotoEditor();
          return;
        }

        // No remembered thumbnail means the edit started from the camera or gallery, so the result
        // is appended as a new photo.
        if (fileExists && _CurrentlySelectedImage == null) {
          AddToImagesBytes(File.ReadAllBytes(e.Location));
        }

        if (fileExists && _CurrentlySelectedImage != null) {
          var index = ImageSources.IndexOf(_CurrentlySelectedImage);
          // Replaces the bytes at the position of the tapped thumbnail. Clearing the selection
          // afterwards makes the next save from a new capture append.
          ImagesBytes[index] = File.ReadAllBytes(e.Location);
          _CurrentlySelectedImage = null;
        }

        // The temporary file is removed whether or not it was read.
        DeleteTemporaryFile(e.Location);

        ClosePhotoEditor();
      }
    }

    /// <summary>
    /// A missing file is skipped, and any deletion error is swallowed so a leftover file never
    /// blocks the save.
    /// </summary>
    void DeleteTemporaryFile(string filePath) {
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

    /// <summary>
    /// SKCodec reads the encoded origin, the EXIF orientation, before decoding. For TopLeft the
    /// pixels are already upright, so they are only cropped and resized. Any other origin goes
    /// through OrientCropAndResize, which also receives the codec. Both branches encode JPEG at
    /// quality 75 and return the encoded bytes.
    /// </summary>
    async Task<byte[]> AutoCropPhoto(IMediaFile photo) {
      using (var stream = await photo.OpenReadAsync()) {
        using (SKCodec codec = SKCodec.Create(stream)) {
          using (var originalBitmap = SKBitmap.Decode(codec)) {
            if (codec.EncodedOrigin == SKEncodedOrigin.TopLeft) {
              using var cropped = originalBitmap.CropAndResize(LongEdgeSize, ShortEdgeSize);
              using var memoryStream = new MemoryStream();
              cropped.Encode(SKEncodedImageFormat.Jpeg, 75).SaveTo(memoryStream);
              memoryStream.Seek(0, SeekOrigin.Begin);

              return memoryStream.ToArray();
            }
            using var autoCropBytes = originalBitmap.OrientCropAndResize(codec, LongEdgeSize, ShortEdgeSize);
            using var ms = new MemoryStream();
            autoCropBytes.Encode(SKEncodedImageFormat.Jpeg, 75).SaveTo(ms);
            ms.Seek(0, SeekOrigin.Begin);

            return ms.ToArray();
          }
        }
      }
    }

    /// <summary>
    /// Appends one photo and rebuilds the thumbnails. The explicit rebuild also covers an
    /// ImagesBytes that raises no change events.
    /// </summary>
    void AddToImagesBytes(byte[] newImage) {
      ImagesBytes.Add(newImage);
      UpdateImageSources();
    }

    /// <summary>
    /// All photos of a batch are appended before the single rebuild call.
    /// </summary>
    void AddToImagesBytes(IEnumerable<byte[]> newImages) {
      newImages.ForEach(x => { ImagesBytes.Add(x); });
      UpdateImageSources();
    }

    /// <summary>
    /// Applies the EXIF orientation so the editor shows the photo upright, re-encodes it as JPEG
    /// quality 75, and shows it from an in-memory byte array. Failures, including refused storage
    /// permission, are caught here and shown in ErrorMessage, so callers awaiting this overload
    /// never see an exception.
    /// </summary>
    private async Task StartPhotoEditor(IMediaFile photo) {
      try {
        using (var stream = await photo.OpenReadAsync()) {
          using (SKCodec codec = SKCodec.Create(stream)) {
            using (var originalBitmap = SKBitmap.Decode(codec)) {
              using (var oriented = originalBitmap.Orient(codec)) {
                using (var encoded = oriented.Encode(SKEncodedImageFormat.Jpeg, 75)) {
                  var bytes = encoded.ToArray();
                  var newImage = ImageSource.FromStream(() => new MemoryStream(bytes));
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

    /// <summary>
    /// Runs the permission request and navigation on the main thread and uses the
    /// TaskCompletionSource to hand the outcome back to the awaiting caller. The task completes
    /// once the page has been pushed, not when the user saves. The saved result arrives later
    /// through EditorPage_ImageEditorSave.
    /// </summary>
    private Task StartPhotoEditor(ImageSource image) {
      var tcs = new TaskCompletionSource<object>();
      Dispatcher.BeginInvokeOnMainThread(async () => {
        // A refused permission faults the returned task instead of pushing the page; PhotoSelected
        // and the other overload turn that into ErrorMessage.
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

    /// <summary>
    /// Binds the editor's Description two ways to DescriptionFromEditor only while descriptions are
    /// enabled, and removes the binding when they are turned off.
    /// </summary>
    private void SetupDescriptionBinding() {
      if (ShowDescriptionInEditor == false) {
        _EditorPage.RemoveBinding(ImageEditorPage.DescriptionProperty);
        return;
      }
      _EditorPage.SetBinding(ImageEditorPage.DescriptionProperty, new Binding("DescriptionFromEditor", BindingMode.TwoWay, source: this));
    }

    /// <summary>
    /// Pops the editor on the main thread, ignoring any failure from the navigation call.
    /// </summary>
    private void ClosePhotoEditor() {
      Dispatcher.BeginInvokeOnMainThread(async () => {
        try {
          await Navigation.PopAsync();
        }
        catch { }
      });
    }

    /// <summary>
    /// Rebuilds ImageSources from ImagesBytes on the main thread, because the thumbnail FlexLayout
    /// is bound to it. Every call clears the collection and creates new source objects. A photo's
    /// position therefore stays stable, but an ImageSource remembered from before a rebuild is no
    /// longer in the collection. Each factory captures its own array.
    /// </summary>
    void UpdateImageSources() {
      if (ImagesBytes == null || ImagesBytes.Count <= 0) {
        Device.BeginInvokeOnMainThread(() => {
          ImageSources.Clear();
        });
        return;
      }

      Device.BeginInvokeOnMainThread(() => {
        ImageSources.Clear();

        foreach (var b in ImagesBytes) {
          // Each load of an image gets a new stream over its own bytes.
          ImageSources.Add(ImageSource.FromStream(() => new MemoryStream(b)));
        }
      });
    }

    /// <summary>
    /// Display off hides both image areas. Display on shows the thumbnail grid in multiple mode and
    /// the single image otherwise, so at most one flag is true.
    /// </summary>
    void SetShowFlags() {
      ShowMultipleImages = UseMultiplePhotos && DisplaySelectedPhotos;
      ShowSingleImage = !UseMultiplePhotos && DisplaySelectedPhotos;
    }

    /// <summary>
    /// Callers wrap work in a using block with this; the returned object raises IsBusy now and
    /// lowers it on dispose.
    /// </summary>
    IDisposable ShowBusyWhileExecuting() {
      return new IsBusyDisposable(SetIsBusy);
    }

    void SetIsBusy(bool newValue) {
      IsBusy = newValue;
    }
    #endregion

        /// <summary>
        /// Builds the whole layout in code. DefaultStyles.xaml is loaded first, and the local style
        /// lookup falls back to application resources. Row 0 holds the header label and the camera
        /// and gallery frames in a FlexLayout bound to ButtonLayoutDirection and JustifyButtons;
        /// tapping a frame runs UseCameraCommand or UseGalleryCommand. Row 1 overlays the single
        /// image, the thumbnail FlexLayout and the busy indicator, each shown by its own flag. Row
        /// 2 holds the red error label.
        /// </summary>
        private void InitializeComponent()
        {
            Resources = new ResourceDictionary();
            Resources.SetAndLoadSource(new Uri("/Resources/DefaultStyles.xaml;assembly=Quararel.Xamarin", UriKind.RelativeOrAbsolute), "Resources/DefaultStyles.xaml", typeof(PhotoPicker).GetTypeInfo().Assembly, null);

            Style FindStyle(string key) =>
                (Style)(Resources.TryGetValue(key, out var value) ? value : Application.Current?.Resources[key]);

            ImageSource LoadImage(string resource) =>
                (ImageSource)((IMarkupExtension)new ImageResourceExtension { Source = resource }).ProvideValue(null);

            var resources = new ResourceDictionary
            {
                { "InvertBool", new InverseBoolConverter() },
                {
                    "MultiPhotoImageStyle", new Style(typeof(Image))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } }
                        }
                    }
                },
                {
                    "MultiPhotoGridStyle", new Style(typeof(Grid))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = global::Xamarin.Forms.Layout.PaddingProperty, Value = new OnIdiom<Thickness> { Phone = new Thickness(0, 10, 10, 0), Tablet = new Thickness(0, 10, 10, 0) } }
                        }
                    }
                },
                {
                    "MultiPhotoDeleteButtonStyle", new Style(typeof(Button))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 30, Tablet = 30 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 30, Tablet = 30 } },
                            new Setter { Property = Button.CornerRadiusProperty, Value = new OnIdiom<int> { Phone = 15, Tablet = 15 } },
                            new Setter { Property = View.MarginProperty, Value = new OnIdiom<Thickness> { Phone = new Thickness(0, -10, -10, 0), Tablet = new Thickness(0, -10, -10, 0) } },
                            new Setter { Property = Button.TextColorProperty, Value = Color.Red },
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.LightGray },
                            new Setter { Property = Button.PaddingProperty, Value = new Thickness(0) },
                            new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                            new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                            new Setter { Property = Button.FontSizeProperty, Value = new OnIdiom<double> { Tablet = 20 } },
                            new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                            new Setter { Property = Button.BorderColorProperty, Value = Color.Gray },
                            new Setter { Property = Button.BorderWidthProperty, Value = 1d }
                        }
                    }
                }
            };

            // The thumbnail template (CreateMultiPhotoItemTemplate) looks the MultiPhoto styles up in the control's own
            // dictionary.
            Resources.MergedDictionaries.Add(resources);

            var layoutGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 3,
                RowSpacing = 10,
                Resources = resources,
                ColumnDefinitions = { new ColumnDefinition() },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var headerLayout = new StackLayout();
            Grid.SetRow(headerLayout, 0);

            var buttonsLayout = new FlexLayout();
            buttonsLayout.SetBinding(FlexLayout.DirectionProperty, new Binding("ButtonLayoutDirection", source: this));
            buttonsLayout.SetBinding(FlexLayout.JustifyContentProperty, new Binding("JustifyButtons", source: this));

            var headerLabel = new Label { Style = FindStyle("ControlHeaderLabelStyle"), Margin = new Thickness(5) };
            headerLabel.SetBinding(Label.TextProperty, new Binding("HeaderText", stringFormat: "{0}:", source: this));
            headerLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderVisible", source: this));
            buttonsLayout.Children.Add(headerLabel);

            var cameraFrame = new Frame { Style = FindStyle("PhotoPickerButtonFrameStyle"), Margin = new Thickness(5) };
            cameraFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCameraButtonShown", source: this));
            cameraFrame.HasShadow = false;
            var cameraTap = new TapGestureRecognizer();
            cameraTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UseCameraCommand", source: this));
            cameraFrame.GestureRecognizers.Add(cameraTap);
            var cameraGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            cameraGrid.Children.Add(new Label { Text = "Camera", Style = FindStyle("PhotoPickerButtonLabelStyle") });
            var cameraImage = new Image();
            Grid.SetColumn(cameraImage, 1);
            cameraImage.Source = LoadImage("Quararel.Xamarin.Images.Camera.png");
            cameraImage.Style = FindStyle("PhotoPickerButtonImageStyle");
            cameraGrid.Children.Add(cameraImage);
            cameraFrame.Content = cameraGrid;
            buttonsLayout.Children.Add(cameraFrame);

            var galleryFrame = new Frame { Style = FindStyle("PhotoPickerButtonFrameStyle"), Margin = new Thickness(5), MinimumWidthRequest = 250 };
            galleryFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGalleryButtonShown", source: this));
            galleryFrame.HasShadow = false;
            var galleryTap = new TapGestureRecognizer();
            galleryTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UseGalleryCommand", source: this));
            galleryFrame.GestureRecognizers.Add(galleryTap);
            var galleryGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            galleryGrid.Children.Add(new Label { Text = "Gallery", Style = FindStyle("PhotoPickerButtonLabelStyle") });
            var galleryImage = new Image();
            Grid.SetColumn(galleryImage, 1);
            galleryImage.Source = LoadImage("Quararel.Xamarin.Images.Gallery.png");
            galleryImage.Style = FindStyle("PhotoPickerButtonImageStyle");
            galleryGrid.Children.Add(galleryImage);
            galleryFrame.Content = galleryGrid;
            buttonsLayout.Children.Add(galleryFrame);

            headerLayout.Children.Add(buttonsLayout);
            layoutGrid.Children.Add(headerLayout);

            var singleImage = new Image();
            Grid.SetRow(singleImage, 1);
            singleImage.SetBinding(Image.SourceProperty, new Binding("ImageSource", source: this));
            singleImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSingleImage", source: this));
            layoutGrid.Children.Add(singleImage);

            var imagesLayout = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceAround };
            Grid.SetRow(imagesLayout, 1);
            imagesLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ImageSources", source: this));
            imagesLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowMultipleImages", source: this));
            BindableLayout.SetItemTemplate(imagesLayout, new DataTemplate(LoadImageTemplate));
            layoutGrid.Children.Add(imagesLayout);

            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", source: this));
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy", source: this));
            Grid.SetRow(busyIndicator, 1);
            busyIndicator.Color = Color.Green;
            layoutGrid.Children.Add(busyIndicator);

            var errorLabel = new Label();
            Grid.SetRow(errorLabel, 2);
            errorLabel.SetBinding(Label.TextProperty, new Binding("ErrorMessage", source: this));
            errorLabel.TextColor = Color.Red;
            errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasError", source: this));
            layoutGrid.Children.Add(errorLabel);

            Children.Add(layoutGrid);
        }

		/// <summary>
		/// Opens the gallery after the same capacity check the camera uses, inside a busy scope
		/// with any previous error and selection cleared. The files then go to
		/// ProcessFilesFromGallery, or to the plugin path on older iOS.
		/// </summary>
		private async Task PickFromGallery()
		{
			if (UseMultiplePhotos && ImageSources.Count >= MaxImageCount)
			{
				ErrorMessage = $"Maximum number of images ({MaxImageCount}) already selected.";
				return;
			}

			using (ShowBusyWhileExecuting())
			{
				ErrorMessage = string.Empty;
				_CurrentlySelectedImage = null;

				// iOS below 14 in multiple mode uses the media plugin's multi-picker instead of
				// the NativeMedia request below.
				if (UseMultiplePhotos && DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Version < new Version(14, 0))
				{
					await PickMultipleFromGalleryOnOldIos();
					return;
				}

				// Multiple mode asks for up to MaxImageCount photos. Single mode replaces the
				// request with one limited to a single photo.
				MediaPickRequest mediaPickRequest = new MediaPickRequest(MaxImageCount, MediaFileType.Image)
				{
					PresentationSourceBounds = System.Drawing.Rectangle.Empty,
					Title = "Select one or more photos"
				};
				if (!UseMultiplePhotos)
				{
					mediaPickRequest = new MediaPickRequest(1, MediaFileType.Image)
					{
						PresentationSourceBounds = System.Drawing.Rectangle.Empty,
						Title = "Select a photo"
					};
				}

				try
				{
					MediaPickResult result = await MediaGallery.PickAsync(mediaPickRequest);
					// A null result or a null file list becomes a null array, which
					// ProcessFilesFromGallery reports as nothing returned.
					IMediaFile[] files = result?.Files?.ToArray();
					await ProcessFilesFromGallery(files);
				}
				catch (Exception ex)
				{
					ErrorMessage = ex.Message;
				}
			}
		}

    /// <summary>
    /// The gallery button's command: picks one photo, or several with UseMultiplePhotos.
    /// </summary>
    Task UseGallery() => PickFromGallery();

    /// <summary>
    /// Thumbnails of ImageSources, built from CreateMultiPhotoItemTemplate.
    /// </summary>
    object LoadImageTemplate() => CreateMultiPhotoItemTemplate().CreateContent();

    /// <summary>
    /// The view UpdateValues builds for ImageList: a ContentView holding a StackLayout.
    /// </summary>
    public DataTemplate MultiPhotoTemplate { get; set; }

		ContentView _multiPhotoView;
	
		StackLayout _multiPhotoContainer;


		public static readonly BindableProperty OpenPhotoCommandProperty =
		   BindableProperty.Create(propertyName: nameof(OpenPhotoCommand),
								   returnType: typeof(Command),
		 declaringType: typeof(PhotoPicker));

		/// <summary>
		/// The property is registered as Command, so a plain Command and a Command&lt;T&gt; both fit.
		/// </summary>
		public Command OpenPhotoCommand
		{
			get => (Command)GetValue(OpenPhotoCommandProperty);
			set => SetValue(OpenPhotoCommandProperty, value);
		}

		public static readonly BindableProperty AddTakePhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(AddTakePhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command AddTakePhotoCommand
		{
			get => (Command)GetValue(AddTakePhotoCommandProperty);
			set => SetValue(AddTakePhotoCommandProperty, value);
		}

		public static readonly BindableProperty AddSelectPhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(AddSelectPhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command AddSelectPhotoCommand
		{
			get => (Command)GetValue(AddSelectPhotoCommandProperty);
			set => SetValue(AddSelectPhotoCommandProperty, value);
		}


		/// <summary>
		/// The change callback does nothing, so a new ImageList has an effect only when
		/// UpdateValues runs.
		/// </summary>
		public static readonly BindableProperty ImageListProperty =
		   BindableProperty.Create(propertyName: nameof(ImageList),
								   returnType: typeof(MULTI_IMAGE_HEADER[]),
		 declaringType: typeof(PhotoPicker),
		 propertyChanged: (bindableObject, oldValue, newValue) =>
		 {

		 });

		 /// <summary>
		 /// Gets or sets the image list.
		 /// </summary>
		 /// <value>The image list.</value>
		public MULTI_IMAGE_HEADER[] ImageList
		{
			get => (MULTI_IMAGE_HEADER[])GetValue(ImageListProperty);
			set => SetValue(ImageListProperty, value);
		}

		public static readonly BindableProperty EditPhotoCommandProperty =
			BindableProperty.Create(propertyName: nameof(EditPhotoCommand),
									returnType: typeof(Command),
									declaringType: typeof(PhotoPicker));

		public Command EditPhotoCommand
		{
			get => (Command)GetValue(EditPhotoCommandProperty);
			set => SetValue(EditPhotoCommandProperty, value);
		}


		#region Base Overrides
		/// <summary>
		/// Runs the base update first. When ImageList has entries, it instantiates
		/// MultiPhotoTemplate and expects a ContentView whose Content is a StackLayout; any other
		/// shape fails the casts.
		/// </summary>
		protected override void  UpdateValues()
		{
			base.UpdateValues();
			
			if (ImageList != null)
			{
				if (ImageList.Length > 0)
				{
					this._multiPhotoView = (ContentView)this.MultiPhotoTemplate.CreateContent();
					this._multiPhotoContainer = (StackLayout)this._multiPhotoView.Content;
				}	
			}

		}
		#endregion

		#region Templates
		/// <summary>
		/// Creates the template of a single photo: the thumbnail, which raises
		/// <see cref="PhotoSelectedCommand"/> when tapped, and a delete button
		/// that raises <see cref="DeletePhotoCommand"/>.
		/// </summary>
		DataTemplate CreateMultiPhotoItemTemplate()
		{
			// Each call of the factory builds one thumbnail cell. Its BindingContext is one
			// ImageSource from ImageSources.
			return new DataTemplate(() =>
			{
				var grid = new Grid
				{
					Style = FindStyle("MultiPhotoGridStyle")
				};
				// Columns are split 8:2 and rows 2:8. The image spans all four cells, and the
				// delete button sits in column 1, row 0: the top-right corner, a fifth of the
				// width and height.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8, GridUnitType.Star) });

				var image = new Image();
				Grid.SetColumnSpan(image, 2);
				Grid.SetRowSpan(image, 2);
				image.Style = FindStyle("MultiPhotoImageStyle");
				image.SetBinding(Image.SourceProperty, new Binding("."));

				var tapGesture = new TapGestureRecognizer();
				// The commands are bound with this control as source because the cell's
				// BindingContext is the ImageSource. The "." parameter passes that ImageSource,
				// which PhotoSelected and DeletePhoto look up with IndexOf.
				tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(PhotoSelectedCommand), source: this));
				tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				image.GestureRecognizers.Add(tapGesture);
				grid.Children.Add(image);

				var deleteButton = new Button();
				Grid.SetColumn(deleteButton, 1);
				deleteButton.SetBinding(Button.CommandProperty, new Binding(nameof(DeletePhotoCommand), source: this));
				deleteButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
				deleteButton.Text = "X";
				deleteButton.Style = FindStyle("MultiPhotoDeleteButtonStyle");
				grid.Children.Add(deleteButton);

				return grid;
			});
		}

		/// <summary>
		/// Looks in the control's resources first, which include the merged MultiPhoto styles, then
		/// in application resources. It returns null when neither has the key, leaving the element
		/// unstyled.
		/// </summary>
		Style FindStyle(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out object value))
				return (Style)value;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return (Style)value;
			return null;
		}
		#endregion
  }
}
