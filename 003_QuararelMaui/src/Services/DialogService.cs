using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Quararel.Maui.Services;

/// <summary>
/// Shows every dialog through the current page's own alert and action sheet, on the main thread.
/// </summary>
public class DialogService : IDialogService
{
    public Task DisplayAlert(string title, string message, string cancel) =>
        MainThread.InvokeOnMainThreadAsync(() => CurrentPage().DisplayAlertAsync(title, message, cancel));

    public Task<bool> DisplayYesNoAlert(string title, string message, string yes, string no) =>
        MainThread.InvokeOnMainThreadAsync(() => CurrentPage().DisplayAlertAsync(title, message, yes, no));

    public async Task<string> DisplayMultipleChoiceAlert(string title, string cancel, string destruction, params string[] buttons)
    {
        var answer = await MainThread.InvokeOnMainThreadAsync(() =>
            CurrentPage().DisplayActionSheetAsync(title, cancel, destruction, buttons));

        // A sheet dismissed by tapping outside it or by the back button gives null; callers test
        // for the cancel text only.
        return answer ?? cancel;
    }

    /// <summary>
    /// MAUI has no toast of its own, so the message is shown as an alert with an OK button.
    /// </summary>
    public Task DisplayToast(string message) => DisplayAlert(string.Empty, message, "OK");

    public Task OpenUrl(string url) =>
        MainThread.InvokeOnMainThreadAsync(() => Launcher.OpenAsync(new Uri(url)));

    /// <summary>
    /// The top modal page if there is one, otherwise the page Shell or the navigation stack shows.
    /// </summary>
    static Page CurrentPage()
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page
            ?? throw new InvalidOperationException("There is no page to show a dialog on.");

        if (page.Navigation.ModalStack.LastOrDefault() is Page modal)
            page = modal;

        if (page is Shell shell && shell.CurrentPage != null)
            page = shell.CurrentPage;

        while (page is NavigationPage navigation && navigation.CurrentPage != null)
            page = navigation.CurrentPage;

        return page;
    }
}
