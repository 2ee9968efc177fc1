/*
 * Four conversion states; Unknown comes first, so it is the default.
 */
namespace SafetyJSA.Services.HtmlToPdf;

public enum HtmlToPdfResult
{
    Unknown,
    Started,
    Failed,
    Completed
}
