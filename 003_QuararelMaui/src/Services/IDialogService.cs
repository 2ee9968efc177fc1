namespace Quararel.Maui.Services;

/// <summary>
/// Alerts, choices and links shown over the page the user is looking at.
/// </summary>
public interface IDialogService
{
    Task DisplayAlert(string title, string message, string cancel);

    /// <summary>True when the user pressed <paramref name="yes"/>.</summary>
    Task<bool> DisplayYesNoAlert(string title, string message, string yes, string no);

    /// <summary>
    /// The text of the button pressed; <paramref name="cancel"/> also when the sheet was dismissed
    /// without a choice.
    /// </summary>
    Task<string> DisplayMultipleChoiceAlert(string title, string cancel, string destruction, params string[] buttons);

    Task DisplayToast(string message);

    Task OpenUrl(string url);
}
