/*
 * Checks offline work from the Settings page against the local server. Helpers open Settings on a
 * tab, press buttons by running their async commands directly, seed a full JSA on the server and
 * tick JSAs on the selection page. LoggedIn resets the device database before each test, so every
 * test starts without stored data. The tests then read the device through a separate
 * SqliteDatabase and the server through store.Db. They cover reference-list downloads, chosen-JSA
 * downloads and the already-stored prompt, a free account's tabs, Delete All, sync in both
 * directions, and migrating an older-schema database at first start.
 */
using CommunityToolkit.Mvvm.Input;
using Headless;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;
using Splat;
using ServerPhoto = JsaServer.Photo;
using ServerTopic = JsaServer.Topic;
using static SafetyJSA.Tests.App.AppHost;

namespace SafetyJSA.Tests.App;

/// <summary>Working offline (jobs 11-14): the Settings page's Download and Sync tabs against the server stand-in.</summary>
[Collection("App")]
public class OfflineJobTests
{
    /// Opens Settings from the flyout and taps the tab with this header.
    static async Task<SettingsPage> Settings(HeadlessHost host, string tab)
    {
        // The absolute "///settings" route switches the flyout item; the wait until the view model
        // is not busy lets the tab buttons load first.
        await Shell.Current.GoToAsync("///settings");
        await host.Until(() => Shell.Current.CurrentPage is SettingsPage { BindingContext: SettingsViewModel { IsBusy: false } });
        var page = (SettingsPage)Shell.Current.CurrentPage;
        ((IButtonController)Buttons(page).Single(b => b.Text == tab)).SendClicked();
        return page;
    }

    /// <summary>
    /// Every Button anywhere in the page's visual tree, at any depth.
    /// </summary>
    static IEnumerable<Button> Buttons(Page page) => page.GetVisualTreeDescendants().OfType<Button>();

    /// Runs the command of the enabled button with this text, as a tap does, to its end.
    static Task Press(Page page, string text)
    {
        // The text must match exactly one visible button; hidden buttons with the same text are
        // skipped.
        var button = Buttons(page).Single(b => b.Text == text && b.IsVisible);
        // A disabled button fails the test, with its text as the message.
        Assert.True(button.IsEnabled, text);
        // Runs the bound command with the button's own parameter; awaiting it waits for the
        // command's work and alerts to finish, unlike a plain tap. The cast fails if the command
        // is not an IAsyncRelayCommand.
        return ((IAsyncRelayCommand)button.Command).ExecuteAsync(button.CommandParameter);
    }


    /// <summary>
    /// Two small byte arrays used as file contents, so stored files can be compared back byte for
    /// byte.
    /// </summary>
    static readonly byte[] Jpeg = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9], Png = [0x89, 0x50, 0x4E, 0x47, 4, 5];

    /// A JSA of the seeded account on the server: a task with a hazard and its control, PPE, training, a chemical, a
    /// photo of the task and an attendee who signed.
    static int SeedJsa(Store store)
    {
        // The server's database is changed under the store lock, as the other server-side edits in
        // these tests are.
        lock (store)
        {
            var db = store.Db;
            // Each row takes a new id from db.Next(); Sections lists seven section ids, with one
            // page-break flag for each.
            var topic = new ServerTopic { Id = db.Next(), AccountId = 1, Name = "Roof repair", Sections = "1,2,3,4,5,6,7", PageBreaks = "N,N,N,N,N,N,N", Changed = DateTime.Now };
            var task = new JsaTask { Id = db.Next(), TopicId = topic.Id, Number = 1, Name = "Climb the ladder" };
            // The hazard links to the task; the control below links to this hazard link's id, not
            // to the task.
            var hazard = new Link { Id = db.Next(), ParentId = task.Id, ItemId = db.Hazards[1].Id, Risk = 2 };
            db.Topics.Add(topic);
            db.Tasks.Add(task);
            db.TaskHazards.Add(hazard);
            db.TaskControls.Add(new Link { Id = db.Next(), ParentId = hazard.Id, ItemId = db.Controls[1].Id });
            db.TopicPpe.Add(new Link { Id = db.Next(), ParentId = topic.Id, ItemId = db.Ppe[0].Id });
            db.TopicTraining.Add(new Link { Id = db.Next(), ParentId = topic.Id, ItemId = db.Training[0].Id });
            // The chemical link copies the chemical's name and description into the link row.
            db.TopicChemicals.Add(new Link { Id = db.Next(), ParentId = topic.Id, ItemId = db.Chemicals[0].Id, Name = db.Chemicals[0].Name, Desc = db.Chemicals[0].Desc });
            // store.Put saves the bytes in the given folder and returns the file name kept in the
            // row, which store.Read reads back later.
            db.Photos.Add(new ServerPhoto { Id = db.Next(), TopicId = topic.Id, TaskId = task.Id, Desc = "Ladder", File = store.Put("photos", Jpeg, ".jpg") });
            db.Attendees.Add(new Attendee { TopicId = topic.Id, UserId = db.Users[1].Id, Sig = store.Put("signatures", Png, ".png") });
            return topic.Id;
        }
    }

    /// Taps the box of the JSA with this name on the selection page.
    static void Tick(Page page, string name) =>
        page.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.ColoredCheckbox>().Single(b => b.Label == name).IsChecked = true;

    /// <summary>
    /// Presses JSAs Offline on Settings and waits until the selection page has loaded at least one
    /// bank JSA.
    /// </summary>
    static async Task<SelectOfflineJSAsPage> SelectionPage(HeadlessHost host, Page settings)
    {
        await Press(settings, AppResources.BtnJSAsOffline);
        await host.Until(() => Shell.Current.CurrentPage is SelectOfflineJSAsPage { BindingContext: SelectOfflineJSAsViewModel { IsBusy: false, BankJSAs.Count: > 0 } });
        return (SelectOfflineJSAsPage)Shell.Current.CurrentPage;
    }

    static Task LoggedIn(Func<HeadlessHost, Store, Task> script)
    {
        // The reset comes before RunLoggedIn, so the app starts on a new database.
        AppHost.ResetDatabase(); // this test's own database
        return AppHost.RunLoggedIn(script);
    }

    [Fact]
    public Task Download_tab_stores_the_reference_lists_and_reports_a_list_that_did_not_come() => LoggedIn(async (host, store) =>
    {
        // Settings opens on the Download tab, where the reference-list button sits.
        var settings = await Settings(host, AppResources.TabDownload);
        await Press(settings, AppResources.BtnDownloadOfflineDatabases);
        Assert.StartsWith($"alert '{AppResources.TitleDatabasesDownloaded}': ", LastAlert(host));

        // A separate SqliteDatabase reads what the download stored.
        var db = new SqliteDatabase(null);
        // Names are compared after sorting, so the order the lists are stored in doesn't matter.
        Assert.Equal(store.Db.Hazards.Select(x => x.Name).Order(), (await db.GetHazards()).Select(x => x.Name).Order());
        Assert.Equal(7, (await db.GetControls()).Count);
        Assert.Equal("Hard hat", (await db.GetPPE()).First().Description);
        Assert.Equal(4, (await db.GetTrainings()).Count);
        Assert.Equal(3, (await db.GetChemicals(0, "")).Count);
        Assert.Equal(["All Users", "Field Crew", "Supervisors"], (await db.GetUserGroups()).Select(g => g.Name).Order());
        var crew = store.Db.Groups.Single(g => g.Name == "Field Crew").Id;
        // Asking for the users of the Field Crew group gives its two members, in this order.
        Assert.Equal(["Ortiz", "Park"], (await db.GetUsers(0, [crew])).Select(u => u.LastName));

        // The server sends no chemicals: the other lists are stored, and the log says which one is missing.
        lock (store) store.Db.Chemicals.Clear();
        await Press(settings, AppResources.BtnDownloadOfflineDatabases);
        // An empty chemical list makes the whole download report an error, with a log line naming
        // that list.
        Assert.Contains($"alert '{AppResources.TitleErrorDownloading}': ", LastAlert(host));
        Assert.Contains($"{AppResources.LogNo} {AppResources.LogDownloadChemicals} {AppResources.LogWereDownloaded}!", LastAlert(host));
        // The other lists were still stored again: the six hazards are there.
        Assert.Equal(6, (await db.GetHazards()).Count);
    });

    [Fact]
    public Task Chosen_JSAs_and_bank_JSAs_are_stored_with_their_files_and_a_stored_one_is_asked_about() => LoggedIn(async (host, store) =>
    {
        // SeedJsa returns the server id, which the device copy keeps and is read by later.
        var mine = SeedJsa(store);
        var bank = store.Db.Topics.Single(t => t.Name == "Trench excavation").Id;
        var settings = await Settings(host, AppResources.TabDownload);

        // Opened while the server cannot be reached, the page lists nothing and stays usable.
        var seen = host.Log.Count;
        await host.WithoutServer(async () =>
        {
            await Press(settings, AppResources.BtnJSAsOffline);
            // Waits for the "page SelectOfflineJSAsPage" line after `seen` and a view model that
            // is not busy, since no list will fill without the server.
            await host.Until(() => host.Log.Skip(seen).Contains("page SelectOfflineJSAsPage") && Shell.Current.CurrentPage.BindingContext is SelectOfflineJSAsViewModel { IsBusy: false });
        });
        var vm = (SelectOfflineJSAsViewModel)Shell.Current.CurrentPage.BindingContext;
        // All three lists stay empty while offline.
        Assert.Equal((0, 0, 0), (vm.JSAs.Count, vm.BankGroups.Count, vm.BankJSAs.Count));
        // Popping back to Settings lets SelectionPage press the button again.
        await Shell.Current.Navigation.PopAsync();

        // `vm` was read on the offline visit; the checks below pass only if the second visit uses
        // the same view model instance.
        var page = await SelectionPage(host, settings);
        Assert.Equal(["Roof repair"], vm.JSAs.Select(x => x.Label));
        Assert.Equal(["All JSAs", "Excavation", "Electrical"], vm.BankGroups.Select(x => x.Text));
        Assert.Equal(2, vm.BankJSAs.Count);
        var download = Buttons(page).Single(b => b.Text == AppResources.BtnDownloadSelectedJSAs);
        Assert.False(download.IsEnabled); // nothing ticked yet
        // Picking the second bank group narrows the bank JSAs to the one in that group.
        page.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.DropDownList>().Single().SelectedItem = vm.BankGroups[1];
        await host.Until(() => vm.BankJSAs.Count == 1);
        Tick(page, "Roof repair");
        Tick(page, "Trench excavation");
        // Download becomes enabled once at least one JSA is ticked.
        await host.Until(() => download.IsEnabled);
        await Press(page, AppResources.BtnDownloadSelectedJSAs);
        // The confirmation is found by its message, because more alerts follow it.
        Assert.Contains($"alert '{AppResources.TitleConfirmDownloadJSAs}'", host.Log.Last(l => l.Contains(AppResources.MsgConfirmDownloadJSAs)));
        // Success is an alert with an empty title, and the app returns to Settings.
        Assert.StartsWith($"alert '': {AppResources.MsgDownloadComplete}", LastAlert(host));
        Assert.Same(settings, Shell.Current.CurrentPage);

        var db = new SqliteDatabase(null);
        // The stored copy keeps the server id, with Type 1 and its name.
        Assert.Equal((1, "Roof repair"), (await db.GetTopic(mine)) is { } t ? (t.Type, t.Name) : default);
        Assert.Equal(["Trench excavation"], (await db.GetBanks("", "0")).Select(x => x.Name));
        var task = Assert.Single(await db.GetTasks(mine));
        // Hazards and controls come back as names on the task row.
        Assert.Equal(("Climb the ladder", "Slips, trips and falls", "Keep walkways clear"), (task.Name, task.Hazards, task.Controls));
        Assert.Equal(4, (await db.GetTasks(bank)).Count(x => x.Controls != null)); // a row per task, hazard and control
        Assert.Equal(2, (await db.GetPPEForSync(bank)).Count);
        Assert.Single(await db.GetPPEForSync(mine));
        Assert.Single(await db.GetTrainingsForSync(mine));
        Assert.Equal("Acetone", Assert.Single(await db.GetChemicals(mine)).Name);
        var photo = Assert.Single(await db.GetPhotos(mine));
        Assert.Equal(("Ladder", "Climb the ladder"), (photo.Description, photo.Name));
        // The photo file on the device holds the same bytes the server stored.
        Assert.Equal(Jpeg, File.ReadAllBytes(photo.File));
        var attendee = Assert.Single(await db.GetUsersForSync(mine));
        Assert.Equal(Png, File.ReadAllBytes(attendee.SignatureFile));

        // A second visit starts with nothing selected and Download disabled. Ticking a JSA that is already stored asks
        // once; No unticks it.
        page = await SelectionPage(host, settings);
        // Selections are empty on the second visit, so Download can't run.
        Assert.Equal((0, 0, false), (vm.SelectedJSAs.Count, vm.SelectedBankJSAs.Count, vm.DownloadSelectedCommand.CanExecute(null)));
        var from = host.Log.Count;
        // The queued "No" answers the already-stored question that the tick raises.
        host.Alerts.Answers.Enqueue("No");
        Tick(page, "Roof repair");
        await host.Until(() => LastAlert(host).StartsWith($"alert '{AppResources.TitleAlreadyDownloaded}': {AppResources.MsgThe} 'Roof repair' {AppResources.MsgAlreadyDownloaded}"));
        await host.Until(() => !((SelectOfflineJSAsViewModel)page.BindingContext).JSAs.Single().IsChecked);
        // The question is asked only once for the one tick.
        Assert.Single(host.Log.Skip(from), l => l.StartsWith($"alert '{AppResources.TitleAlreadyDownloaded}'"));

        // Yes keeps it ticked; a download that cannot reach the server is reported and leaves the page usable.
        Tick(page, "Roof repair");
        await host.Until(() => download.IsEnabled);
        // WithoutServer returns the alert raised while the server is cut off: the download error.
        Assert.StartsWith($"alert '{AppResources.TitleErrorDownloading}': {AppResources.ErrorOccurredMsg}", await host.WithoutServer(() => Press(page, AppResources.BtnDownloadSelectedJSAs)));
        // The page stays the selection page, and the view model is no longer busy.
        Assert.Equal((page, false), (Shell.Current.CurrentPage, vm.IsBusy));
    });

    [Fact]
    public Task A_free_account_has_no_Download_or_Sync_tab() => LoggedIn(async (host, store) =>
    {
        lock (store)
        {
            // The seeded user is moved to a new account 100000 that expires in 30 days, so the
            // login below succeeds.
            store.Db.Accounts.Add(new Account { Id = 100000, Expires = DateTime.Today.AddDays(30) });
            store.Db.Users.First(u => u.Username == Store.SeedUser).AccountId = 100000;
        }
        // Logging out and going back to the login page makes the app sign in again and read the
        // new account.
        Locator.Current.GetService<IVariables>().Logout();
        await Shell.Current.GoToAsync("///login");
        await host.Until(() => Shell.Current.CurrentPage is LoginPage);
        var login = (LoginViewModel)Shell.Current.CurrentPage.BindingContext;
        (login.Username, login.Password) = (Store.SeedUser, Store.SeedPassword);
        await login.LoginCommand.ExecuteAsync(null);
        // A successful login lands on the JSA list page.
        await host.Until(() => Shell.Current.CurrentPage is ListPage);

        await Shell.Current.GoToAsync("///settings");
        await host.Until(() => Shell.Current.CurrentPage is SettingsPage);
        // Tab visibility is read from each tab button's parent, not from the button.
        bool Shown(string tab) => ((VisualElement)Buttons(Shell.Current.CurrentPage).Single(b => b.Text == tab).Parent).IsVisible;
        Assert.Equal((true, false, false), (Shown(AppResources.TabAccount), Shown(AppResources.TabDownload), Shown(AppResources.TabSync)));
    });

    [Fact]
    public Task Delete_all_removes_the_stored_JSAs_and_their_files_but_keeps_the_lists() => LoggedIn(async (host, store) =>
    {
        var db = new SqliteDatabase(null);
        // One hazard is stored so the test can check later that Delete All leaves the reference
        // lists alone.
        await db.Save([new Models.Hazard { HazardId = 1, Name = "Noise" }]);
        // Saving with 0 creates a new local JSA and returns its id.
        var id = await db.Save(new Models.Topic { Name = "Offline JSA", Sections = [] }, 0);
        // The photo's bytes are written to a file, whose path is read next.
        await db.Save(id, 0, "A photo", Jpeg);
        var file = Assert.Single(await db.GetPhotos(id)).File;
        var settings = await Settings(host, AppResources.TabDownload);

        // Cancel leaves the JSA in place.
        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await Press(settings, AppResources.BtnDeleteAllOfflineJSAs);
        Assert.NotNull(await db.GetTopic(id));

        // With no answer queued this time, the delete goes ahead and removes the JSA, its photo
        // rows and the photo file.
        await Press(settings, AppResources.BtnDeleteAllOfflineJSAs);
        Assert.StartsWith($"alert '{AppResources.OfflineJSAsDeletedMsg}'", LastAlert(host));
        Assert.Null(await db.GetTopic(id));
        Assert.Empty(await db.GetPhotos(id));
        Assert.False(File.Exists(file));
        Assert.Single(await db.GetHazards());
    });

    [Fact]
    public Task Sync_sends_a_JSA_made_offline_with_all_its_parts_and_keeps_the_server_copy() => LoggedIn(async (host, store) =>
    {
        // Made offline, as the JSA tab's pages save it: a task with a hazard and its control, PPE, training, a chemical,
        // a photo and an attendee who signed.
        var (hazard, control, ppe, training, chemical, sam) = (store.Db.Hazards[2].Id, store.Db.Controls[2].Id, store.Db.Ppe[1].Id, store.Db.Training[2].Id, store.Db.Chemicals[1], store.Db.Users[1].Id);
        // The JSA is built locally as offline pages would save it, each Save returning the id that
        // the next part links to.
        var db = new SqliteDatabase(null);
        // Id 0 makes a new local JSA with one section.
        var id = await db.Save(new Models.Topic { Name = "Panel swap", Sections = [new Models.TopicSection { SectionId = 2, ForcePageBreak = "N" }] }, 0);
        var taskId = await db.Save(id, new Models.TopicTask { Name = "Open the panel" });
        // The task hazard takes the hazard id as a string and returns its own id, which the
        // control links to.
        var taskHazardId = await db.Save(id, new Models.TaskHazard { TopicId = id, TaskId = taskId, HazardId = hazard.ToString(), RiskLevel = 3, Notes = "Live parts" });
        await db.Save(id, new Models.TaskHazardControl { TopicId = id, TaskId = taskId, TaskHazardId = taskHazardId, ControlId = control, Notes = "" });
        await db.Save(id, new Models.TopicPPE { TopicId = id, ReqPPEId = ppe, Notes = "" });
        await db.Save(id, new Models.TopicTraining { TopicId = id, ReqTrainingId = training, Notes = "" });
        await db.Save(id, new Models.TopicChemical { TopicId = id, ChemicalId = chemical.Id.ToString(), Name = chemical.Name });
        await db.Save(id, 0, "The panel", Jpeg);
        // Selected "1" marks this user as an attendee; the signature is saved for that user on the
        // next line.
        await db.Save([new Models.JSAUser { UserId = sam.ToString(), Selected = "1" }], id);
        await db.SaveSignature(id, sam.ToString(), Png);

        var settings = await Settings(host, AppResources.TabSync);
        var vm = (SettingsViewModel)settings.BindingContext;
        var sync = Buttons(settings).Single(b => b.Text == AppResources.BtnSyncJSACloud);
        // Sync stays disabled until a JSA is chosen in the drop-down.
        Assert.False(sync.IsEnabled); // nothing chosen yet
        settings.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.DropDownList>().Single().SelectedItem = vm.JSAs.Single(x => x.Text == "Panel swap");

        // A sync that cannot reach the server is reported and leaves the JSA as it was, to be synced.
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => Press(settings, AppResources.BtnSyncJSACloud)));
        // The failed sync leaves the JSA under its local id and the view model not busy.
        Assert.Equal((false, "Panel swap"), (vm.IsBusy, (await db.GetTopic(id)).Name));

        await Press(settings, AppResources.BtnSyncJSACloud);
        Assert.StartsWith($"alert '{AppResources.TitleSyncComplete}': {AppResources.SyncCompleteMsg}", LastAlert(host));

        var topic = store.Db.Topics.Single(t => t.Name == "Panel swap");
        var task = store.Db.Tasks.Single(t => t.TopicId == topic.Id);
        var link = store.Db.TaskHazards.Single(x => x.ParentId == task.Id);
        Assert.Equal(("Open the panel", hazard, 3, "Live parts"), (task.Name, link.ItemId, link.Risk, link.Notes));
        Assert.Equal(control, store.Db.TaskControls.Single(x => x.ParentId == link.Id).ItemId);
        Assert.Equal(ppe, store.Db.TopicPpe.Single(x => x.ParentId == topic.Id).ItemId);
        Assert.Equal(training, store.Db.TopicTraining.Single(x => x.ParentId == topic.Id).ItemId);
        Assert.Equal(chemical.Id, store.Db.TopicChemicals.Single(x => x.ParentId == topic.Id).ItemId);
        var photo = store.Db.Photos.Single(x => x.TopicId == topic.Id);
        // A custom comparer is needed because a tuple compares its byte arrays by reference;
        // SequenceEqual compares the bytes.
        Assert.Equal(("The panel", Jpeg), (photo.Desc, store.Read(photo.File)), (a, b) => a.Item1 == b.Item1 && a.Item2.SequenceEqual(b.Item2));
        Assert.Equal(Png, store.Read(store.Db.Attendees.Single(x => x.TopicId == topic.Id && x.UserId == sam).Sig));

        // The device now holds the server's copy under the server's id, with nothing left to sync.
        Assert.Null(await db.GetTopic(id));
        // The device now holds the server's copy, with Modified 0, so nothing is left to send.
        Assert.Equal(0, (await db.GetTopic(topic.Id)).Modified);
        Assert.Equal("Open the panel", Assert.Single(await db.GetTasks(topic.Id)).Name);
        Assert.Single(await db.GetPhotos(topic.Id));
        Assert.Empty(await db.GetTopicsForSync());
        // With nothing left to sync, the Sync drop-down is empty.
        Assert.Empty(vm.JSAs);

        // Changes to the stored copy go back too: a renamed task and a removed PPE.
        var stored = Assert.Single(await db.GetTasksForSync(topic.Id));
        stored.Name = "Open the main panel";
        // Saving under the server id marks the stored copy for sync.
        await db.Save(topic.Id, stored);
        await db.Delete(topic.Id, Assert.Single(await db.GetPPEForSync(topic.Id)));
        // Leaving Settings and opening it again reloads the Sync list, which now holds this JSA.
        await Shell.Current.GoToAsync("///jsa");
        settings = await Settings(host, AppResources.TabSync);
        // The JSA is chosen by its value, the server id, because the name is shared.
        settings.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.DropDownList>().Single().SelectedItem = vm.JSAs.Single(x => x.Value == topic.Id.ToString());
        await Press(settings, AppResources.BtnSyncJSACloud);
        Assert.Equal("Open the main panel", store.Db.Tasks.Single(t => t.TopicId == topic.Id).Name);
        Assert.DoesNotContain(store.Db.TopicPpe, x => x.ParentId == topic.Id);
        Assert.Empty(await db.GetPPEForSync(topic.Id));

        // A removed control alone marks the stored copy for sync; its task and hazard still show, the control unticked.
        await db.Delete(topic.Id, Assert.Single(await db.GetTaskHazardControlsForSync(topic.Id, task.Id, link.Id)));
        // After the control is removed, the task row still shows its hazard link, with Controls
        // null.
        Assert.Equal(("Open the main panel", link.Id.ToString(), null), Assert.Single(await db.GetTasks(topic.Id)) is var t ? (t.Name, t.TaskHazardId, t.Controls) : default);
        // Storing the control in the reference list makes it appear as an option, so the next
        // check can see it unticked.
        await db.Save([new Models.Control { ControlId = control }]);
        Assert.False(Assert.Single(await db.GetTaskHazardControls(topic.Id, task.Id, hazard, link.Id)).IsSelected);
        await Shell.Current.GoToAsync("///jsa");
        settings = await Settings(host, AppResources.TabSync);
        settings.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.DropDownList>().Single().SelectedItem = vm.JSAs.Single(x => x.Value == topic.Id.ToString());
        await Press(settings, AppResources.BtnSyncJSACloud);
        Assert.DoesNotContain(store.Db.TaskControls, x => x.ParentId == link.Id);

        // So does a photo described anew, as its page saves it.
        var shown = Assert.Single(await db.GetPhotos(topic.Id));
        (shown.Description, shown.Modified) = ("The open panel", 1);
        // The new description is saved with Modified 1, which puts the JSA back on the sync list.
        await db.Save(topic.Id, shown, Jpeg);
        Assert.Equal(topic.Id, Assert.Single(await db.GetTopicsForSync()).TopicId);
    });

    /// The database the Appcelerator app left: no primary keys, rows saved twice, files kept with their folders.
    static readonly string[] Appcelerator =
    [
        "CREATE TABLE menu (t TEXT, a TEXT, au INTEGER, o INTEGER, oo INTEGER)",
        "INSERT INTO menu VALUES ('JSAs', 'jsa', 1, 1, 0), ('Settings', 'settings', 0, 2, 0)",
        "CREATE TABLE topics (topicId INTEGER, name TEXT, number TEXT, loc TEXT, status TEXT, approved TEXT, type INTEGER, modified INTEGER)",
        "INSERT INTO topics VALUES (501, 'Legacy JSA', 'L-1', 'Yard', 'A', 'Y', 1, 0)",
        "CREATE TABLE topicSections (topicId INTEGER, sectionId INTEGER, forcePageBreak TEXT)",
        "INSERT INTO topicSections VALUES (501, 2, 'N'), (501, 2, 'N')",
        "CREATE TABLE topicTasks (topicId INTEGER, taskId INTEGER, taskName TEXT, taskNumber INTEGER, del INTEGER)",
        "INSERT INTO topicTasks VALUES (501, 601, 'Lift the load', 1, 0), (501, 601, 'Lift the load', 1, 0)",
        "CREATE TABLE topicTaskHazards (topicId INTEGER, taskId INTEGER, taskHazardId INTEGER, hazardId INTEGER, hazards TEXT, hazardRiskLevel INTEGER, hazardSort INTEGER, hazardNotes TEXT, del INTEGER)",
        "INSERT INTO topicTaskHazards VALUES (501, 601, 701, 11, 'Falling objects', 2, 1, '', 0)",
        "CREATE TABLE topicTaskControls (topicId INTEGER, taskId INTEGER, taskHazardId INTEGER, taskHazardControlId INTEGER, controlId INTEGER, controls TEXT, controlSort INTEGER, controlNotes TEXT, del INTEGER)",
        "INSERT INTO topicTaskControls VALUES (501, 601, 701, 801, 21, 'Wear a hard hat', 1, '', 0)",
        "CREATE TABLE topicTraining (topicId INTEGER, reqTrainingId INTEGER, topicReqTrainingId INTEGER, desc TEXT, notes TEXT, sort INTEGER, del INTEGER)",
        "CREATE TABLE topicPPE (topicId INTEGER, reqPPEId INTEGER, topicReqPPEId INTEGER, desc TEXT, notes TEXT, sort INTEGER, del INTEGER)",
        "INSERT INTO topicPPE VALUES (501, 31, 901, 'Hard hat', '', 1, 0)",
        "CREATE TABLE topicChemical (topicId INTEGER, topicChemicalId INTEGER, chemicalId INTEGER, name TEXT, hazard TEXT, del INTEGER)",
        "CREATE TABLE topicPhotos (topicId INTEGER, pictureId INTEGER, taskId INTEGER, file TEXT, desc TEXT, modified INTEGER, del INTEGER)",
        "INSERT INTO topicPhotos VALUES (501, 1001, 601, '/var/mobile/Applications/JSA/Documents/photo_7.jpg', 'The load', 0, 0)",
        "CREATE TABLE topicUsers (topicId INTEGER, u INTEGER, del INTEGER, s TEXT, modified INTEGER)",
        "INSERT INTO topicUsers VALUES (501, 41, 0, '/var/mobile/Applications/JSA/Documents/sig_3.png', 0), (501, 41, 0, '', 0)",
        "CREATE TABLE hazards (hazardId INTEGER, name TEXT, desc TEXT)",
        "INSERT INTO hazards VALUES (11, 'Falling objects', ''), (11, 'Falling objects', ''), (12, 'Noise', '')",
        "CREATE TABLE controls (controlId INTEGER, name TEXT)",
        "CREATE TABLE perProEquip (reqPPEId INTEGER, desc TEXT, sort INTEGER)",
        "INSERT INTO perProEquip VALUES (31, 'Hard hat', 1), (32, 'Gloves', 2)",
        "CREATE TABLE training (reqTrainingId INTEGER, desc TEXT, sort INTEGER)",
        "CREATE TABLE chemical (chemicalId INTEGER, name TEXT, hazard TEXT)",
        "CREATE TABLE groups (g INTEGER, gn TEXT)",
        "CREATE TABLE users (u INTEGER, f TEXT, l TEXT)",
        "INSERT INTO users VALUES (41, 'Sam', 'Ortiz'), (42, 'Lee', 'Park')",
        "CREATE TABLE userGroupXRef (u INTEGER, g TEXT)",
        "INSERT INTO userGroupXRef VALUES (41, '5'), (41, '5'), (42, '6')",
    ];

    [Fact]
    public void An_Appcelerator_database_is_migrated_at_the_first_start_and_read_offline()
    {
        // A temporary folder serves as the app's data folder and is passed to AppHost.Run at the
        // end.
        var dir = Directory.CreateTempSubdirectory("safetyjsa-app-").FullName;
        // The older-schema database "srtdb" is built from the statements in the array; `using`
        // closes it before the app opens it.
        using (var old = new SQLite.SQLiteConnection(Path.Combine(dir, "srtdb")))
            foreach (var sql in Appcelerator) old.Execute(sql);
        // The settings file puts the app offline, so it reads the local database.
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{ "preferences": { "OnlineStatus": "offline" } }""");
        AppHost.ResetDatabase(); // the first SqliteDatabase of this start migrates
        try
        {
            AppHost.Run(async host =>
            {
                // Offline, the current data provider is the SqliteDatabase that migrated the file.
                var db = Assert.IsType<SqliteDatabase>(Locator.Current.GetService<IDataProviderObservable>().CurrentDataProvider);
                var topic = Assert.Single(await db.GetTopics("", 1));
                Assert.Equal(("Legacy JSA", 501), (topic.Name, topic.TopicId));
                // The duplicate section rows end up as one section.
                Assert.Equal([2], (await db.GetTopic(501)).Sections.Select(x => x.SectionId));
                // The duplicate task rows end up as one task, with its hazard and control as
                // names.
                var task = Assert.Single(await db.GetTasks(501));
                Assert.Equal(("Lift the load", "Falling objects", "Wear a hard hat"), (task.Name, task.Hazards, task.Controls));
                Assert.Equal(["Hard hat"], (await db.GetPPE(501)).Where(x => x.IsSelected).Select(x => x.Description));
                // The stored path is rewritten into the app's data folder, keeping the file name.
                Assert.Equal("/data/data/safetyjsa/photo_7.jpg", Assert.Single(await db.GetPhotos(501)).File);
                // Of the two rows for the same user, only one comes back selected, and it has the
                // signature path.
                var attendee = Assert.Single(await db.GetUsers(501, null), u => u.Selected == "1");
                Assert.Equal(("Ortiz", "/data/data/safetyjsa/sig_3.png"), (attendee.LastName, attendee.SignatureFile));
                // The group id stored as text '5' is found with the number 5.
                Assert.Equal(["Ortiz"], (await db.GetUsers(0, [5])).Select(u => u.LastName));
                // Duplicate hazard rows collapse, leaving two.
                Assert.Equal(2, (await db.GetHazards()).Count);
                // The menu comes from the old menu table, in its order.
                Assert.Equal(["JSAs", "Settings"], (await db.GetAllMenuItems()).Select(m => m.Title));

                // Offline work goes on in the migrated tables: a new task gets a key of its own.
                Assert.Equal(-1, await db.Save(501, new Models.TopicTask { Name = "Set it down" }));
                // Both the migrated task and the new one are listed for sync.
                Assert.Equal(2, (await db.GetTasksForSync(501)).Count);
            }, dir);
        }
        finally
        {
            // The reset again keeps later tests from starting on the migrated database.
            AppHost.ResetDatabase();
        }
    }
}
