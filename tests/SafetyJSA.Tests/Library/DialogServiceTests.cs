/*
 * Drives the dialog service on the bare headless app by queueing each answer the host's alerts
 * will return and checking how the service maps it, then checks that opening a link is recorded in
 * the host log.
 */
using Quararel.Maui.Services;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class DialogServiceTests
{
    [Fact]
    public void Answers_come_from_the_current_pages_dialogs_and_a_dismissed_choice_counts_as_cancel() => LibraryHost.Run(async (host, navigation) =>
    {
        var dialogs = new DialogService();

        host.Alerts.Answers.Enqueue("JSA Bank");
        Assert.Equal("JSA Bank", await dialogs.DisplayMultipleChoiceAlert("Create", "Cancel", null, "Standard", "JSA Bank"));
        // A null answer, as from dismissing the choice sheet, comes back as the cancel text.
        host.Alerts.Answers.Enqueue(null);
        Assert.Equal("Cancel", await dialogs.DisplayMultipleChoiceAlert("Create", "Cancel", null, "Standard", "JSA Bank"));

        host.Alerts.Answers.Enqueue("Keep");
        Assert.False(await dialogs.DisplayYesNoAlert("Delete task", "Sure?", "Delete", "Keep"));
        Assert.True(await dialogs.DisplayYesNoAlert("Delete task", "Sure?", "Delete", "Keep"));

        await dialogs.OpenUrl("https://reports.test/preview?id=5");
        Assert.Contains("open https://reports.test/preview?id=5", host.Log);
    });
}
