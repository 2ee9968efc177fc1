using System.Text.RegularExpressions;
using Headless;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;
using SafetyJSA.Views.Edit;
using Splat;
using Syncfusion.Maui.TabView;
using UglyToad.PdfPig;

namespace SafetyJSA.Tests.App;

/// <summary>The report jobs of the edit page (preview, email, approval, offline PDF) against the server stand-in.</summary>
[Collection("App")]
public class ReportJobTests
{
    /// A JSA of the seeded account: a task with a hazard and its control, a PPE item, and Sam Ortiz as its only worker.
    internal static int AddJsa(Store store, string name, string approved)
    {
        lock (store)
        {
            var db = store.Db;
            var topic = new JsaServer.Topic
            {
                Id = db.Next(), AccountId = 1, Name = name, Author = "Dana Miller", Company = "Acme Construction", Ra = "Y", Al = "R",
                Approved = approved, Sections = "1,2,3,4,5,6,7", PageBreaks = "N,N,N,N,N,N,N", Changed = DateTime.Today
            };
            db.Topics.Add(topic);
            var task = new JsaTask { Id = db.Next(), TopicId = topic.Id, Number = 1, Name = "Set up the ladder" };
            db.Tasks.Add(task);
            var hazard = new Link { Id = db.Next(), ParentId = task.Id, ItemId = db.Hazards[1].Id, Risk = 2 };
            db.TaskHazards.Add(hazard);
            db.TaskControls.Add(new Link { Id = db.Next(), ParentId = hazard.Id, ItemId = db.Controls[1].Id });
            db.TopicPpe.Add(new Link { Id = db.Next(), ParentId = topic.Id, ItemId = db.Ppe[0].Id });
            db.Attendees.Add(new Attendee { TopicId = topic.Id, UserId = db.Users[1].Id });
            return topic.Id;
        }
    }

    /// Opens the JSA from the list as a row tap does and waits until its page has loaded.
    internal static async Task<(EditPage, EditViewModel)> OpenJsa(HeadlessHost host, int topicId)
    {
        var edit = await TaskJobTests.OpenJsa(host, topicId);
        await host.Until(() => !edit.IsBusy);
        return ((EditPage)Shell.Current.CurrentPage, edit);
    }

    /// Taps a tab of the edit page and returns what it shows.
    internal static T Tab<T>(EditPage page, string name)
    {
        var tabs = page.FindByName<SfTabView>("tabView");
        var tab = page.FindByName<SfTabItem>(name);
        Assert.True(tab.IsVisible, name);
        tabs.SelectedIndex = tabs.Items.IndexOf(tab);
        return (T)(object)((ScrollView)tab.Content).Content;
    }

    /// Taps the button as a user does and returns the first line the host prints that starts with printed.
    internal static async Task<string> Press(HeadlessHost host, Button button, string printed)
    {
        var from = host.Log.Count;
        Tap(button);
        await host.Until(() => host.Log.Skip(from).Any(l => l.StartsWith(printed)));
        return host.Log.Skip(from).First(l => l.StartsWith(printed));
    }

    static void Tap(Button button)
    {
        Assert.True(button.IsEnabled, button.Text);
        ((IButtonController)button).SendClicked();
    }

    static string[] Mails(Store store) => Directory.GetFiles(Path.Combine(store.Dir, "outbox"), "*.txt").Order().Select(File.ReadAllText).ToArray();

    [Fact]
    public Task Email_tab_previews_the_report_mails_it_to_the_checked_addresses_and_requests_approval_of_an_unapproved_JSA() =>
        AppHost.RunLoggedIn(async (host, store) =>
        {
            var approvedId = AddJsa(store, "Roof repair", "Y");
            var pendingId = AddJsa(store, "Boiler shutdown", "N");

            var (page, edit) = await OpenJsa(host, approvedId);
            var tab = Tab<EmailContent>(page, "tabEmail");
            var email = edit.EmailViewModel;
            Assert.Equal(Store.SeedEmail, email.ToEmail);

            // 34: the preview opens the server's report page of this JSA.
            var opened = await Press(host, tab.FindByName<Button>("BtnPreviewJSADocument"), "open ");
            using (var http = new HttpClient())
                Assert.Contains("Roof repair", await http.GetStringAsync(opened["open ".Length..]));

            // 35: a mistyped copy address is named and nothing is sent; then the Word report goes to To and both copies,
            // the unticked one too.
            var send = tab.FindByName<Button>("BtnEmailJSADocument");
            Assert.Equal(AppResources.BtnEmailJSADocument, send.Text);
            email.Cc1Email = "boss@acme";
            Assert.StartsWith($"alert '': {AppResources.ValidateEmaiCC1}", await Press(host, send, "alert "));
            Assert.Empty(Mails(store));

            (email.Cc1Email, email.IsCc1Selected, email.Cc2Email) = ("boss@acme.co", true, "crew@acme.co");
            email.SelectedReportFormat = email.ReportFormats[1];
            Assert.StartsWith($"alert '{AppResources.TitleEmailSent}': {AppResources.MsgEmailSent}", await Press(host, send, "alert "));
            await host.Until(() => Shell.Current.CurrentState.Location.OriginalString == "//jsa");
            var mail = Assert.Single(Mails(store));
            Assert.Contains($"To: {Store.SeedEmail}\nCc: boss@acme.co,crew@acme.co\nSubject: Job Safety Analysis: Roof repair", mail);
            var report = Directory.GetFiles(Path.Combine(store.Dir, "outbox"), "*-report.doc").Single();
            Assert.Contains("Set up the ladder", File.ReadAllText(report));
            // Only the ticked copy address is kept for the next report.
            Assert.Equal("boss@acme.co", edit.Variables.EmailCC1);
            Assert.True(string.IsNullOrEmpty(edit.Variables.EmailCC2));

            // 36: the account requires approvals, so the same button asks for approval of the unapproved JSA.
            (page, edit) = await OpenJsa(host, pendingId);
            tab = Tab<EmailContent>(page, "tabEmail");
            var request = tab.FindByName<Button>("BtnEmailJSADocument");
            Assert.Equal(AppResources.BtnRequestApproval, request.Text);
            Assert.StartsWith($"alert '{AppResources.TitleEmailRequestSent}'", await Press(host, request, "alert "));
            await host.Until(() => Shell.Current.CurrentState.Location.OriginalString == "//jsa");
            Assert.Equal("P", store.Db.Topics.Single(t => t.Id == pendingId).Status);
            Assert.Contains("Subject: Approval requested: Boiler shutdown", Mails(store).Last());
            Assert.Equal(2, Mails(store).Length);

            // The approver's link in that mail approves it: reopened, it can be mailed.
            using (var http = new HttpClient())
                await http.GetStringAsync(Regex.Match(Mails(store).Last(), "Approve: (\\S+)").Groups[1].Value);
            (page, edit) = await OpenJsa(host, pendingId);
            Assert.Equal(AppResources.BtnEmailJSADocument, Tab<EmailContent>(page, "tabEmail").FindByName<Button>("BtnEmailJSADocument").Text);

            // With the server gone the JSA cannot load: the error shows and the page stays.
            var from = host.Log.Count;
            Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(async () =>
            {
                await Shell.Current.GoToAsync($"edit?id={approvedId}&isnew=false");
                await host.Until(() => host.Log.Skip(from).Any(l => l.StartsWith("alert ")));
            }));
            Assert.IsType<EditPage>(Shell.Current.CurrentPage);
        });

    [Fact]
    public Task Offline_the_JSA_tab_prints_the_downloaded_JSA_to_a_PDF_and_shares_it() =>
        AppHost.RunLoggedIn(async (host, store) =>
        {
            var id = AddJsa(store, "Trench dig", "Y");
            // A task with no hazard yet comes first.
            lock (store)
            {
                store.Db.Tasks.Single(t => t.TopicId == id).Number = 2;
                store.Db.Tasks.Add(new JsaTask { Id = store.Db.Next(), TopicId = id, Number = 1, Name = "Clear the site" });
            }
            // Settings > Download: the reference databases and this JSA; then offline.
            await Shell.Current.GoToAsync("//settings");
            await host.Until(() => Shell.Current.CurrentPage is SettingsPage);
            await ((SettingsViewModel)Shell.Current.CurrentPage.BindingContext).DownloadDatabasesCommand.ExecuteAsync(null);
            var sqlite = new SqliteDatabase(global::SafetyJSA.App.GetDatabaseFilePath());
            await sqlite.Delete(id);
            await new SynchronizingService(sqlite, Locator.Current.GetService<IRestService>()).DownloadJSA(id);
            var variables = Locator.Current.GetService<IVariables>();
            variables.OnlineStatus = "offline";
            global::SafetyJSA.App.SetupDataProvider();
            await Shell.Current.GoToAsync("//jsa");

            var (page, edit) = await OpenJsa(host, id);
            await host.Until(() => edit.TrainingViewModel.Tasks.Count > 0 && edit.TrainingViewModel.PPE.Count > 0 && edit.UsersViewModel.Users.Count > 0);
            var tab = Tab<TrainingContent>(page, "tabTraining");
            var generate = tab.FindByName<Button>("GeneratePdfButton");
            Tap(generate);
            await host.Until(() => edit.TrainingViewModel.IsLocalPdfVisible);

            using (var pdf = PdfDocument.Open(edit.TrainingViewModel.LocalPdfFilePath))
            {
                var text = string.Join(" ", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
                foreach (var part in new[] { "Trench dig", "Task (1): Clear the site", "Task (2): Set up the ladder", "Hazard: Slips, trips and falls", "Control: Keep walkways clear", "Hard hat", "Sam Ortiz" })
                    Assert.Contains(part, text);
                Assert.DoesNotContain("Lee Park", text);
                // Task 2's hazard and control stand beside it, each in its column, below task 1 with no hazard: left to
                // right, the task, the hazard, the Hazard header (centred), the control, the Control header.
                var words = pdf.GetPage(1).GetWords().ToList();
                var left = new[] { "Set", "Slips,", "Hazard", "Keep", "Control" }.Select(t => words.First(w => w.Text == t).BoundingBox.Left).ToArray();
                Assert.Equal(left.Order(), left);
            }

            // The share button under it hands the file to the share sheet.
            var shared = await Press(host, (Button)((Layout)generate.Parent).Children[1], "share -> ");
            Assert.True(File.Exists(Path.Combine(shared["share -> ".Length..], $"JSA-{id}.pdf")));

            // With no connection the Users tab cannot load its list: the PDF is still printed, without workers.
            await host.WithoutServer(async () =>
            {
                await Shell.Current.GoToAsync("//jsa");
                (page, edit) = await OpenJsa(host, id);
                await host.Until(() => edit.TrainingViewModel.Tasks.Count > 0);
                Tap(Tab<TrainingContent>(page, "tabTraining").FindByName<Button>("GeneratePdfButton"));
                await host.Until(() => edit.TrainingViewModel.IsLocalPdfVisible);
            });
            using (var pdf = PdfDocument.Open(edit.TrainingViewModel.LocalPdfFilePath))
            {
                var text = string.Join(" ", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
                Assert.Contains("Task (2): Set up the ladder", text);
                Assert.DoesNotContain("Sam Ortiz", text);
            }
        });
}
