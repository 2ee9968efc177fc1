using NativeMedia;
using Quararel.Xamarin.Extensions;
using Quararel.Xamarin.Helpers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quararel.Xamarin.Controls
{
	public partial class PhotoPicker : PrimaryControlBase
	{
		/// <summary>
		/// Sets the busy flag when constructed and clears it on Dispose, so a using block also
		/// clears it on an early return or an exception.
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
		/// Wraps a Plugin.Media file so the old iOS path can feed the same IMediaFile processing as
		/// the gallery picker. Disposing it disposes the wrapped file.
		/// </summary>
		private class OldIosPhoto : IMediaFile, IDisposable
		{
			private readonly Plugin.Media.Abstractions.MediaFile _OldMediaFile;

			public OldIosPhoto(Plugin.Media.Abstractions.MediaFile oldMediaFile)
			{
				_OldMediaFile = oldMediaFile ?? throw new ArgumentNullException(nameof(oldMediaFile));
			}

			public string NameWithoutExtension => Path.GetFileNameWithoutExtension(_OldMediaFile.Path);

			public string Extension => Path.GetExtension(_OldMediaFile.Path);

			public string ContentType => "image/jpeg"; // This is needed because old version is much more limited in supporting all possible types.

			public MediaFileType? Type => MediaFileType.Image;

			public void Dispose()
			{
				_OldMediaFile?.Dispose();
			}

			public Task<Stream> OpenReadAsync()
			{
				// The wrapped file only gives a synchronous stream, so it is returned as an
				// already completed task.
				return Task.FromResult(_OldMediaFile.GetStream());
			}
		}

		public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(PhotoPicker), null);
		public static readonly BindableProperty ImageSourcesProperty = BindableProperty.Create(nameof(ImageSources), typeof(ObservableCollection<ImageSource>), typeof(PhotoPicker), null);
		public static readonly BindableProperty LongEdgeSizeProperty = BindableProperty.Create(nameof(LongEdgeSize), typeof(int), typeof(PhotoPicker), 600);
		public static readonly BindableProperty ShortEdgeSizeProperty = BindableProperty.Create(nameof(ShortEdgeSize), typeof(int), typeof(PhotoPicker), 540);
		public static readonly BindableProperty ImageBytesProperty = BindableProperty.Create(nameof(ImageBytes), typeof(byte[]), typeof(PhotoPicker), null, BindingMode.OneWay, null, ImageBytesPropertyChanged);
		public static readonly BindableProperty ImagesBytesProperty = BindableProperty.Create(nameof(ImagesBytes), typeof(Collection<byte[]>), typeof(PhotoPicker), null, BindingMode.OneWay, null, ImagesBytesPropertyChanged);
		public static readonly BindableProperty UseMultiplePhotosProperty = BindableProperty.Create(nameof(UseMultiplePhotos), typeof(bool), typeof(PhotoPicker), false, BindingMode.TwoWay, null, UseMultiplePhotosPropertyChanged);
		public static readonly BindableProperty DisplaySelectedPhotosProperty = BindableProperty.Create(nameof(DisplaySelectedPhotos), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay, null, DisplaySelectedPhotosPropertyChanged);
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
		/// Defaults to int.MaxValue, so descriptions have no practical length limit unless this is
		/// set.
		/// </summary>
		public static readonly BindableProperty DescriptionMaxLengthProperty = BindableProperty.Create(nameof(DescriptionMaxLength), typeof(int), typeof(PhotoPicker), int.MaxValue, BindingMode.TwoWay);
		public static readonly BindableProperty SelectedPhotoIndexProperty = BindableProperty.Create(nameof(SelectedPhotoIndex), typeof(int), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty AutoCropSinglePhotoProperty = BindableProperty.Create(nameof(AutoCropSinglePhoto), typeof(bool), typeof(PhotoPicker), null, BindingMode.TwoWay);
		public static readonly BindableProperty SaveCameraImagesToGalleryProperty = BindableProperty.Create(nameof(SaveCameraImagesToGallery), typeof(bool), typeof(PhotoPicker), true, BindingMode.TwoWay);

		private async Task PickFromGallery()
		{
			// The limit only blocks picking in multiple mode. In single mode a new pick is allowed
			// whatever the count.
			if (UseMultiplePhotos && ImageSources.Count >= MaxImageCount)
			{
				ErrorMessage = $"Maximum number of images ({MaxImageCount}) already selected.";
				return;
			}

			using (ShowBusyWhileExecuting())
			{
				// Clears any earlier error before the new attempt so it doesn't linger.
				ErrorMessage = string.Empty;
				_CurrentlySelectedImage = null;

				// Before iOS 14 the multi-select picker goes through the older media plugin
				// instead. The return inside the using block still clears the busy state.
				if (UseMultiplePhotos && DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Version < new Version(14, 0))
				{
					await PickMultipleFromGalleryOnOldIos();
					return;
				}

				MediaPickRequest mediaPickRequest = new MediaPickRequest(MaxImageCount, MediaFileType.Image)
				{
					PresentationSourceBounds = System.Drawing.Rectangle.Empty,
					Title = "Select one or more photos"
				};
				// Single mode replaces the request so the picker allows exactly one photo.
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
					// Both null-conditionals yield null when the picker returns no result, so
					// files can be null here.
					IMediaFile[] files = result?.Files?.ToArray();
					await ProcessFilesFromGallery(files);
				}
				catch (Exception ex)
				{
					// Picker and processing failures become a user message rather than escaping,
					// and the using block still clears the busy state.
					ErrorMessage = ex.Message;
				}
			}
		}
	}
}
