/*
 * File contract: full paths, saving photos or signatures, copy, delete, database and PDF paths.
 */
namespace SafetyJSA.Services;

public interface IFileManager
{
    string ConvertToFullPath(string fileName);
    string ConvertToSavedPath(byte[] imageBytes, FileType fileType);
    Task<string> ConvertToSavedPath(string fullPath, FileType fileType);
    string Copy(string fileName);
    string CreatePdfFilePath(string fileName);
    void Delete(string fileName);
    void DeleteAll();
    string GetDatabaseFilePath();
}
