/*
 * Tells IFileManager whether saved image bytes are a photo or a signature.
 */
namespace SafetyJSA.Services;

public enum FileType
{
    Photo,
    Signature
}
