// Stand-in for Xam.Plugin.Media: CrossMedia.Current with IsPickPhotoSupported and PickPhotosAsync, and the
// Plugin.Media.Abstractions types that 004's PhotoPicker calls. The gallery is the folder named by MEDIA_GALLERY_DIR;
// picking returns its photos in name order, up to MaximumImagesCount.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Medium }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class MultiPickerOptions
    {
        public int MaximumImagesCount { get; set; }
        public string AlbumSelectTitle { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) => Path = path;

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);

        public void Dispose() { }
    }

    public interface IMedia
    {
        bool IsPickPhotoSupported { get; }
        Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options, MultiPickerOptions pickerOptions);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new FolderMedia();

        sealed class FolderMedia : IMedia
        {
            static string Folder => Environment.GetEnvironmentVariable("MEDIA_GALLERY_DIR");

            public bool IsPickPhotoSupported => !string.IsNullOrEmpty(Folder) && Directory.Exists(Folder);

            /// <summary>
            /// PhotoSize is ignored, so files come back at their stored size, whereas the plugin
            /// scales a Medium pick to half size.
            /// </summary>
            public Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options, MultiPickerOptions pickerOptions) =>
                Task.FromResult(Directory.GetFiles(Folder)
                    .Where(f => new[] { ".jpg", ".jpeg", ".png" }.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.Ordinal).Take(pickerOptions.MaximumImagesCount)
                    .Select(f => new MediaFile(f)).ToList());
        }
    }
}
