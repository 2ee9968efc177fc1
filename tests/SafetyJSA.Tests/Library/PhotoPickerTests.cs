/*
 * Runs the photo picker on the bare headless app with HEADLESS_PHOTO pointing at a generated 1200
 * by 800 JPEG. With auto crop on, the camera photo is written cropped to the bound bytes. With
 * auto crop off, the gallery photo opens the image editor page, and rotating and saving there
 * writes the rotated image back.
 */
using Microsoft.Maui.Controls;
using Quararel.Maui.Controls;
using Quararel.Maui.Pages;
using SkiaSharp;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class PhotoPickerTests
{
    class PhotoViewModel
    {
        public byte[] Photo { get; set; }
    }

    /// <summary>
    /// Encodes a solid-colour landscape bitmap as JPEG at quality 90 in a new temp folder and
    /// returns its path.
    /// </summary>
    static string LandscapePhoto()
    {
        using var bitmap = new SKBitmap(1200, 800);
        using (var canvas = new SKCanvas(bitmap))
            canvas.Clear(SKColors.SkyBlue);
        var path = Path.Combine(Directory.CreateTempSubdirectory("photo-").FullName, "shot.jpg");
        using (var file = File.Create(path))
            bitmap.Encode(file, SKEncodedImageFormat.Jpeg, 90);
        return path;
    }

    [Fact]
    public void A_camera_photo_is_auto_cropped_and_without_auto_crop_it_is_kept_when_the_editor_saves() => LibraryHost.Run(async (host, navigation) =>
    {
        Environment.SetEnvironmentVariable("HEADLESS_PHOTO", LandscapePhoto());
        try
        {
            var vm = new PhotoViewModel();
            var picker = new PhotoPicker { AutoCropSinglePhoto = true, SaveCameraImagesToGallery = false };
            picker.SetBinding(PhotoPicker.ImageBytesProperty, nameof(vm.Photo));
            var page = new ContentPage { BindingContext = vm, Content = picker };
            await navigation.PushAsync(page);

            await picker.UseCameraCommand.ExecuteAsync(null);
            Assert.Equal(string.Empty, picker.ErrorMessage);
            using (var cropped = SKBitmap.Decode(vm.Photo))
                Assert.Equal((600, 540), (cropped.Width, cropped.Height));

            picker.AutoCropSinglePhoto = false;
            await picker.UseGalleryCommand.ExecuteAsync(null);
            var editor = Assert.IsType<ImageEditorPage>(navigation.NavigationStack[^1]);
            MauiUi.Find<Button>((View)editor.Content).Single(b => b.Text == "Rotate").SendClicked();
            MauiUi.Find<Button>((View)editor.Content).Single(b => b.Text == "Save").SendClicked();
            // Saving returns to the page asynchronously, so the test polls until the editor is off
            // the stack before it decodes the bytes.
            await LibraryHost.Until(() => navigation.NavigationStack[^1] == page);
            using (var edited = SKBitmap.Decode(vm.Photo))
                Assert.Equal((800, 1200), (edited.Width, edited.Height));
        }
        finally
        {
            // The variable is cleared in finally so that a failing assertion does not leave it set
            // for other tests.
            Environment.SetEnvironmentVariable("HEADLESS_PHOTO", null);
        }
    });
}
