/*
 * Maps photo and signature images between stored file names and full paths, and handles the paths
 * for the database and for PDFs. Images come in as bytes or as a web URL to download, and are
 * written into a per-platform photos folder under a free name. Those names are "photo_N" or
 * "sig_N" plus an extension, with N found by counting up from 0. Only the bare file name is
 * returned, and ConvertToFullPath rebuilds the full path from it later. The REST service comes
 * from the Splat locator and is used only for downloads.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Splat;
using System.Net;

namespace SafetyJSA.Services
{
    public class FileManager : IFileManager
    {
        #region Variables

        private readonly IRestService _Service;

        #endregion

        #region Constructors

        public FileManager()
        {
            _Service = Locator.Current.GetService<IRestService>();
        }

        #endregion

        #region Functions

        /// <summary>
        /// Returns empty when the input is blank or the HEAD check fails. Otherwise an http(s) URL
        /// is downloaded into the photos folder, and any other value is cut to its file name.
        /// </summary>
        public async Task<string> ConvertToSavedPath(string fullPath, FileType fileType)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return string.Empty;
            }

            if (!FileExists(fullPath))
            {
                return string.Empty;
            }

            string path = fullPath;

            // The prefix chooses the naming family, so a signature URL ending in ".png" is saved
            // as, for example, "sig_0.png".
            if (fullPath.StartsWith("http"))
            {
                string prefix = fileType == FileType.Signature ? "sig" : "photo";
                path = await Download(path, prefix);
            }

            // Download returns a full local path, so only its last segment is kept. For example,
            // "/data/data/pkg/photo_2.jpg" becomes "photo_2.jpg".
            return Path.GetFileName(path);
        }

        /// <summary>
        /// Sends a HEAD request with a 1.2-second timeout. Any exception, whether a timeout, an
        /// error status, or a URL WebRequest cannot create a request for, counts as not existing.
        /// </summary>
        public bool FileExists(string url)
        {
            bool fileExists = true;

            var request = WebRequest.Create(url);
            request.Timeout = 1200; // miliseconds
            request.Method = "HEAD";

            try
            {
                using var response = request.GetResponse();
            }
            catch
            {
                fileExists = false;
            }

            return fileExists;
        }

        /// <summary>
        /// Null or empty bytes return empty and write nothing. Otherwise the bytes are written to
        /// the next free name, using ".png" for signatures and ".jpg" for everything else.
        /// </summary>
        public string ConvertToSavedPath(byte[] imageBytes, FileType fileType)
        {
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return string.Empty;
            }

            string prefix = fileType == FileType.Signature ? "sig" : "photo";
            string extension = fileType == FileType.Signature ? ".png" : ".jpg";
            string path = GetNextUniqueFilename(prefix, extension, 0);
            File.WriteAllBytes(path, imageBytes);

            return Path.GetFileName(path);
        }

        public string ConvertToFullPath(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            return Path.Combine(GetPhotosFolderPath(), fileName);
        }

        public void Delete(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            string fullPath = ConvertToFullPath(fileName);

            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        public void DeleteAll()
        {
            // Only files starting with "photo_" or "sig_" are removed, and other files in the same
            // folder are left alone. Union drops any path that both patterns match.
            string[] jpgFiles = Directory.GetFiles(GetPhotosFolderPath(), $"{"photo" + "_*.*"}");
            string[] pngFiles = Directory.GetFiles(GetPhotosFolderPath(), $"{"sig" + "_*.*"}");
            string[] files = jpgFiles.Union(pngFiles).ToArray();

            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        public string Copy(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            string sourcePath = Path.Combine(GetPhotosFolderPath(), fileName);
            // Any name containing "photo" counts as a photo, and every other name counts as a
            // signature. The copy keeps the source extension but takes the next free number, so
            // copying "photo_3.jpg" while photo_0 and photo_1 exist gives "photo_2.jpg".
            string prefix = fileName.Contains("photo") ? "photo" : "sig";
            string extension = Path.GetExtension(fileName);
            string newFileName = GetNextUniqueFilename(prefix, extension, 0);
            string destinationPath = Path.Combine(GetPhotosFolderPath(), newFileName);
            File.Copy(sourcePath, destinationPath);

            return newFileName;
        }

        /// <summary>
        /// Builds a PDF path in a "temp" folder under the cache directory, creating the folder if
        /// needed. For example, "report.docx" becomes ".../temp/report.pdf". A file already at that
        /// path is deleted, so the caller always writes a new file.
        /// </summary>
        public string CreatePdfFilePath(string fileName)
        {
            string folder = Path.Combine(FileSystem.Current.CacheDirectory, "temp");

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            string path = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + ".pdf");

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return path;
        }

        /// <summary>
        /// On iOS the database is "srtdb.sql" under Library/Private Documents, and that folder is
        /// created when the file is missing. On other platforms it is "srtdb" under
        /// LocalApplicationData.
        /// </summary>
        public string GetDatabaseFilePath()
        {
            string currentDatbaseName = "srtdb";
            string databasePath;

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Private Documents");
                databasePath = Path.Combine(folder, currentDatbaseName + ".sql");

                if (!File.Exists(databasePath))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            else
            {
                databasePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), currentDatbaseName);

                if (!File.Exists(databasePath))
                {
                    // If the database is missing there but a file exists at buggedFolder, that
                    // file is moved into place, so its data carries over.
                    string buggedFolder = "/data/data/" + AppInfo.PackageName + "/databases/" + currentDatbaseName;

                    if (File.Exists(buggedFolder))
                    {
                        File.Move(buggedFolder, databasePath);
                    }
                }
            }

            return databasePath;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// On iOS this is the Documents folder. On other platforms it is the app's package folder
        /// under /data/data.
        /// </summary>
        private string GetPhotosFolderPath()
        {
            string folder = "";

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }
            else
            {
                folder = "/data/data/" + AppInfo.PackageName + "/";
            }

            return folder;
        }

        private async Task<string> Download(string url, string prefix)
        {
            string extension = Path.GetExtension(url);
            string localFilePath = GetNextUniqueFilename(prefix, extension, 0);
            string path = localFilePath;
            byte[] bytes = await _Service.GetByteArrayAsync(url);
            File.WriteAllBytes(path, bytes);

            return localFilePath;
        }

        /// <summary>
        /// Recurses upward from startingNumber until a name is free. With photo_0.jpg and
        /// photo_1.jpg present, it returns the full path of photo_2.jpg.
        /// </summary>
        private string GetNextUniqueFilename(string prefix, string extensionIncludingPeriod, int startingNumber)
        {
            string fileName = $"{prefix}_{startingNumber}{extensionIncludingPeriod}";
            string fullPath = Path.Combine(GetPhotosFolderPath(), fileName);

            if (File.Exists(fullPath))
            {
                return GetNextUniqueFilename(prefix, extensionIncludingPeriod, startingNumber + 1);
            }

            return fullPath;
        }

        #endregion
    }
}
