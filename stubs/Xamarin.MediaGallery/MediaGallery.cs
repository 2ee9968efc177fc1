// Stand-in for Xamarin.MediaGallery (NativeMedia): MediaGallery, MediaPickRequest, MediaPickResult, IMediaFile,
// MediaFileType and SaveMediaPermission, with the members 004's PhotoPicker calls.
// This machine's photo gallery is the folder named by the environment variable MEDIA_GALLERY_DIR: the picker returns
// its photos in name order, up to the request's limit (none, as when the user cancels, if the folder is missing or
// empty), and saving writes into it. The machine has no camera.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace NativeMedia
{
    public enum MediaFileType { Image, Video }

    public interface IMediaFile : IDisposable
    {
        string NameWithoutExtension { get; }
        string Extension { get; }
        string ContentType { get; }
        MediaFileType? Type { get; }
        Task<Stream> OpenReadAsync();
    }

    public class MediaPickRequest
    {
        public MediaPickRequest(int selectionLimit = 1, params MediaFileType[] types)
        {
            SelectionLimit = selectionLimit;
            Types = types;
        }

        public int SelectionLimit { get; }
        public MediaFileType[] Types { get; }
        public Rectangle PresentationSourceBounds { get; set; }
        public string Title { get; set; }
    }

    public class MediaPickResult
    {
        public MediaPickResult(IEnumerable<IMediaFile> files) => Files = files;

        public IEnumerable<IMediaFile> Files { get; }
    }

    /// <summary>Permission to save into the gallery; on this machine, as every Essentials permission, it cannot be asked.</summary>
    public class SaveMediaPermission : Permissions.BasePlatformPermission { }

    public static class MediaGallery
    {
        static readonly Dictionary<string, string> ImageTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }
        };

        static string Folder => Environment.GetEnvironmentVariable("MEDIA_GALLERY_DIR");

        public static bool CheckCapturePhotoSupport() => false;

        public static Task<IMediaFile> CapturePhotoAsync() => throw new NotSupportedException("This machine has no camera.");

        public static Task<MediaPickResult> PickAsync(MediaPickRequest request)
        {
            if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder) || !request.Types.Contains(MediaFileType.Image))
                return Task.FromResult<MediaPickResult>(null);

            var files = Directory.GetFiles(Folder).Where(f => ImageTypes.ContainsKey(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.Ordinal).Take(request.SelectionLimit)
                .Select(f => (IMediaFile)new GalleryFile(f)).ToList();
            return Task.FromResult(files.Count == 0 ? null : new MediaPickResult(files));
        }

        public static async Task SaveAsync(MediaFileType type, Stream fileStream, string fileName)
        {
            Directory.CreateDirectory(Folder);
            using (var file = File.Create(Path.Combine(Folder, fileName)))
                await fileStream.CopyToAsync(file);
        }

        sealed class GalleryFile : IMediaFile
        {
            readonly string _path;

            public GalleryFile(string path) => _path = path;

            public string NameWithoutExtension => Path.GetFileNameWithoutExtension(_path);
            public string Extension => Path.GetExtension(_path);
            public string ContentType => ImageTypes[Extension];
            public MediaFileType? Type => MediaFileType.Image;
            public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(_path));
            public void Dispose() { }
        }
    }
}
