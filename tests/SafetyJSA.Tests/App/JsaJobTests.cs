/*
 * Covers the JSA list and a JSA's header page online and offline: listing, searching, creating
 * (standard or from the bank), editing, deleting and cloning. Each test runs through RunLoggedIn,
 * which signs the seeded user in and passes in the server's Store, so tests can seed topics and
 * then check what the app wrote. Page waits until a page is shown, logged and no longer busy.
 * Alerts.Answers queues the replies to the choices and confirmations the app asks for. GoOffline
 * switches the session's data provider so reads and writes go to the local SQLite database.
 */
using Headless;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;
using ServerTopic = JsaServer.Topic;
using static SafetyJSA.Tests.App.AppHost;

namespace SafetyJSA.Tests.App;

/// <summary>The JSA list and a JSA's header (jobs 15-20): list, create, create from the bank, edit, delete, clone.</summary>
[Collection("App")]
public class JsaJobTests
{
    /// <summary>
    /// Adds a topic under the store's lock. Sections "1,2,3" and PageBreaks "N,N,Y" are the
    /// defaults that the edit test traces through.
    /// </summary>
    static ServerTopic Seed(Store store, string name, string status = "A", string approved = "Y")
    {
        lock (store)
        {
            var t = new ServerTopic { Id = store.Db.Next(), AccountId = 1, Name = name, Status = status, Approved = approved, Sections = "1,2,3", PageBreaks = "N,N,Y", Changed = DateTime.Now };
            store.Db.Topics.Add(t);
            return t;
        }
    }

    static T Vm<T>() => (T)Shell.Current.CurrentPage.BindingContext;

    /// <summary>
    /// Waits for three things: the page type, the "page" log line the host writes when the page is
    /// shown, and the view model no longer being busy, so its load has finished.
    /// </summary>
    static async Task<T> Page<TPage, T>(HeadlessHost host) where TPage : Page
    {
        await host.Until(() => Shell.Current.CurrentPage is TPage p && host.Log.Contains($"page {typeof(TPage).Name}") && !((BaseViewModel)p.BindingContext).IsBusy);
        return Vm<T>();
    }

    /// <summary>
    /// Setting the status alone is not enough; SetupDataProvider makes the app pick its data
    /// provider again, now the offline one.
    /// </summary>
    static void GoOffline()
    {
        Splat.Locator.Current.GetService<IVariables>().OnlineStatus = "offline";
        SafetyJSA.App.SetupDataProvider();
    }


    static async Task<EditTrainingViewModel> Open(HeadlessHost host, int id)
    {
        // isnew=false opens an existing JSA, which the edit test shows with its details expanded.
        await Shell.Current.GoToAsync($"edit?id={id}&isnew=false");
        return await Opened(host);
    }

    static async Task<EditTrainingViewModel> Opened(HeadlessHost host)
    {
        var edit = await Page<EditPage, EditViewModel>(host);
        // The header tab loads separately from the page; a non-null Name marks that its data has
        // arrived.
        await host.Until(() => !edit.TrainingViewModel.IsBusy && edit.TrainingViewModel.Name != null);
        return edit.TrainingViewModel;
    }

    [Fact]
    public Task List_shows_my_JSAs_with_their_approval_status_searches_them_and_opens_one() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var list = await Page<ListPage, ListViewModel>(host);
        Assert.True(list.ShowKey); // the seeded account requires approvals at level "R"
        Seed(store, "Roof repair", "P", "N");
        var trench = Seed(store, "Trench dig");
        await list.SearchCommand.ExecuteAsync(null);
        // The topic seeded later is listed first.
        Assert.Equal([("Trench dig", "A", "Y"), ("Roof repair", "P", "N")], list.Records.Select(r => (r.Name, r.Status, r.Approved)));
        // Each status square is a Frame bound to a topic: approved "Y" shows green and unapproved
        // "N" shows yellow.
        var squares = ((IElementController)Shell.Current.CurrentPage).Descendants().OfType<Frame>().Where(f => f.BindingContext is Models.Topic);
        Assert.Equal([Colors.Green, Colors.Yellow], squares.Select(f => f.BackgroundColor));

        // Upper-case terms still find "Trench dig", so the search ignores case.
        list.SearchTerms = "TRENCH";
        await list.SearchCommand.ExecuteAsync(null);
        list.SetSelectedRecordCommand.Execute(Assert.Single(list.Records));
        var edit = await Page<EditPage, EditViewModel>(host);
        Assert.Equal(trench.Id, edit.Topic.TopicId);
    });

    static async Task<CreateNewViewModel> CreateNew(HeadlessHost host, string source)
    {
        var list = await Page<ListPage, ListViewModel>(host);
        // The queued answer picks the source from the choice the create command offers. null is
        // queued when no choice is expected.
        host.Alerts.Answers.Enqueue(source);
        await list.CreateNewCommand.ExecuteAsync(null);
        return await Page<CreateNewPage, CreateNewViewModel>(host);
    }

    [Fact]
    public Task Create_standard_JSA_online_asks_for_a_name_and_saves_it_with_the_ticked_sections() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var create = await CreateNew(host, AppResources.JSASourceStandard);
        Assert.True(create.IsEditing);
        // Saving without a name is refused with an alert.
        await create.SaveNewCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleAlert}': {AppResources.ValidateJSAName}", LastAlert(host));

        (create.Name, create.Number, create.Location) = ("Roof repair", "R-7", "Main St");
        // Ticking 1 and 4 saves as "1,4,2": section 2 is appended even though it is not among the
        // ticked options.
        foreach (var o in create.SectionOptions.Where(o => o.Value is "1" or "4")) o.IsChecked = true;
        await create.SaveNewCommand.ExecuteAsync(null);
        var edit = await Page<EditPage, EditViewModel>(host);
        var t = store.Db.Topics.Single(x => x.Type == 1);
        Assert.Equal(("Roof repair", "R-7", "Main St", "1,4,2"), (t.Name, t.Number, t.Loc, t.Sections));
        // A new JSA opens on its server id with isnew true, and its details start collapsed.
        Assert.Equal((t.Id, true), (edit.TopicIdPassed, edit.IsNewPassed));
        Assert.False(edit.TrainingViewModel.IsDetailsExpanded);
    });

    [Fact]
    public Task A_free_account_goes_straight_to_a_standard_JSA() => AppHost.RunLoggedIn(async (host, store) =>
    {
        // Moves the seeded user to a new account that expires in 30 days. The app picks up the
        // change on the fresh login that follows.
        lock (store)
        {
            store.Db.Accounts.Add(new Account { Id = 100000, Expires = DateTime.Today.AddDays(30) });
            store.Db.Users.First(u => u.Username == Store.SeedUser).AccountId = 100000;
        }
        Splat.Locator.Current.GetService<IVariables>().Logout();
        await Shell.Current.GoToAsync("///login");
        var login = await Page<LoginPage, LoginViewModel>(host);
        (login.Username, login.Password) = (Store.SeedUser, Store.SeedPassword);
        await login.LoginCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is ListPage);

        var create = await CreateNew(host, null);
        Assert.Equal(("Standard", true), (create.Source, create.IsEditing));
        // No choice of source is offered; the free account goes straight to the standard editor.
        Assert.DoesNotContain(host.Log, l => l.StartsWith("sheet "));
    });

    [Fact]
    public Task Offline_a_standard_JSA_is_created_edited_listed_and_deleted_in_SQLite() => AppHost.RunLoggedIn(async (host, store) =>
    {
        GoOffline();
        // The name is unique because the local database can still hold rows from earlier tests,
        // and the search at 695 must match exactly one.
        var name = $"Offline {Guid.NewGuid():N}";
        var create = await CreateNew(host, AppResources.JSASourceStandard);
        create.Name = name;
        await create.SaveNewCommand.ExecuteAsync(null);
        var edit = await Page<EditPage, EditViewModel>(host);
        var db = Splat.Locator.Current.GetService<IDataProviderObservable>().CurrentDataProvider;
        var saved = await db.GetTopic(edit.TopicIdPassed);
        // Offline ids are negative, and nothing reaches the server.
        Assert.True(saved.TopicId < 0);
        // With no boxes ticked, the only section saved is "2".
        Assert.Equal((name, "A", "Y", 1, "2"), (saved.Name, saved.Status, saved.Approved, saved.Type, string.Join(",", saved.Sections.Select(s => s.SectionId))));
        Assert.Empty(store.Db.Topics.Where(x => x.Type == 1));
        var tab = edit.TrainingViewModel;
        await host.Until(() => tab.Name == name && !tab.IsBusy);
        Assert.False(tab.CloneCommand.CanExecute(null)); // cloning is online only
        // The edited name is kept for the search; saving locally sets Modified to 1.
        name = tab.Name += " (edited)";
        await tab.SaveCommand.ExecuteAsync(null);
        Assert.Equal((name, 1), ((await db.GetTopic(saved.TopicId)).Name, (await db.GetTopic(saved.TopicId)).Modified));

        await Shell.Current.GoToAsync("..");
        var list = await Page<ListPage, ListViewModel>(host);
        list.SearchTerms = name.ToUpperInvariant();
        await list.SearchCommand.ExecuteAsync(null);
        Assert.Equal(saved.TopicId, Assert.Single(list.Records).TopicId);
        Assert.Equal("safety_reports_logo_red.png", list.HeaderImage);

        list.SetSelectedRecordCommand.Execute(list.Records[0]);
        tab = await Opened(host);
        // The queued answer confirms the delete.
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        await tab.DeleteCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleDeleteSuccessJSA}'", LastAlert(host));
        Assert.Null(await db.GetTopic(saved.TopicId));
        await Page<ListPage, ListViewModel>(host);
    });

    [Fact]
    public Task Create_from_the_JSA_bank_steps_through_group_and_bank_and_copies_the_bank_JSA() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var create = await CreateNew(host, AppResources.JSASourceJSABank);
        Assert.True(create.IsBankGroupsShown);
        // The list starts with the "all JSAs" option, followed by the server's bank groups.
        Assert.Equal([AppResources.OptionAllJSAs, "Excavation", "Electrical"], create.BankGroups.Select(g => g.Name));
        create.SelectedBankGroup = create.BankGroups[1];
        await host.Until(() => create.IsBanksShown && !create.IsBusy);
        // The back button steps from the banks back to the groups instead of leaving the page.
        create.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        Assert.True(create.IsBankGroupsShown);
        create.SelectedBankGroup = create.BankGroups[0];
        await host.Until(() => create.IsBanksShown && !create.IsBusy);
        Assert.Equal(2, create.Banks.Count);

        var bank = create.Banks.Single(b => b.Name == "Trench excavation");
        create.SelectedBank = bank;
        // Choosing a bank fills in its name and ticks every section.
        await host.Until(() => create.IsEditing && create.Name == bank.Name);
        Assert.All(create.SectionOptions, o => Assert.True(o.IsChecked));
        create.Name = "Trench on 5th Ave";
        await create.SaveNewCommand.ExecuteAsync(null);
        var edit = await Page<EditPage, EditViewModel>(host);
        var t = store.Db.Topics.Single(x => x.Type == 1);
        Assert.Equal(("Trench on 5th Ave", t.Id), (t.Name, edit.TopicIdPassed));
        // The bank's tasks are copied in their numbered order, and its two PPE rows are copied
        // too.
        Assert.Equal(["Locate underground utilities", "Dig the trench"], store.Db.Tasks.Where(x => x.TopicId == t.Id).OrderBy(x => x.Number).Select(x => x.Name));
        Assert.Equal(2, store.Db.TopicPpe.Count(x => x.ParentId == t.Id));
    });

    [Fact]
    public Task Offline_a_JSA_from_a_stored_bank_JSA_gets_its_parts_and_with_none_stored_the_app_says_so()
    {
        // Closing the shared connection makes this run open a new, empty database, so no bank JSA
        // is stored locally.
        AppHost.ResetDatabase(); // no bank JSA stored yet
        return AppHost.RunLoggedIn(async (host, store) =>
        {
            GoOffline();
            host.Alerts.Answers.Enqueue(AppResources.JSASourceJSABank);
            await (await Page<ListPage, ListViewModel>(host)).CreateNewCommand.ExecuteAsync(null);
            // With no bank JSA stored, the app says it must be downloaded and stays on the list.
            await host.Until(() => LastAlert(host).StartsWith($"alert '{AppResources.TitleDownloadJSABank}'") && Shell.Current.CurrentPage is ListPage);

            var db = Splat.Locator.Current.GetService<IDataProviderObservable>().CurrentDataProvider;
            var bankId = store.Db.Topics.Single(t => t.Name == "Trench excavation").Id;
            // Downloads the bank JSA from the REST service into the local database, so the second
            // attempt can offer it.
            await new SynchronizingService(db, (IDataProvider)Splat.Locator.Current.GetService<IRestService>()).DownloadJSA(bankId);
            var create = await CreateNew(host, AppResources.JSASourceJSABank);
            Assert.True(create.IsBanksShown);
            create.SelectedBank = Assert.Single(create.Banks);
            await host.Until(() => create.IsEditing && create.Name == "Trench excavation");
            await create.SaveNewCommand.ExecuteAsync(null);
            var edit = await Page<EditPage, EditViewModel>(host);
            Assert.True(edit.TopicIdPassed < 0);
            await host.Until(() => !edit.TrainingViewModel.IsBusy && edit.TrainingViewModel.Name != null);
            // Offline, task names read "Task (n): " followed by the copied name.
            Assert.Equal(["Task (1): Locate underground utilities", "Task (2): Dig the trench"], edit.TrainingViewModel.Tasks.Select(x => x.Name));
            Assert.Equal(2, (await ((SqliteDatabase)db).GetPPEForSync(edit.TopicIdPassed)).Count);
            Assert.Equal(4, (await db.GetTasks(bankId)).Count); // the bank JSA keeps its own
        });
    }

    [Fact]
    public Task Edit_loads_a_JSA_header_and_saves_changed_details_sections_and_page_breaks() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var t = Seed(store, "Roof repair");
        var tab = await Open(host, t.Id);
        Assert.True(tab.IsDetailsExpanded);
        // The third page-break flag ("Y" in "N,N,Y") drives PPEForcePageBreak.
        Assert.Equal(("Roof repair", true), (tab.Name, tab.PPEForcePageBreak));
        Assert.Equal(["1", "3"], tab.SectionOptions.Where(o => o.IsChecked).Select(o => o.Value));

        (tab.Name, tab.Location) = ("Roof repair, north wing", "Main St");
        tab.SectionOptions.First(o => o.Value == "1").IsChecked = false;
        tab.SectionOptions.First(o => o.Value == "7").IsChecked = true;
        tab.FooterForcePageBreak = true;
        await tab.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSaveJSA}': {AppResources.MsgSaveJSA}", LastAlert(host));
        // "1,2,3" without 1 and with 7 becomes "2,3,7"; setting the footer flag turns "N,N,Y" into
        // "N,Y,Y", so the second flag is the footer's.
        Assert.Equal(("Roof repair, north wing", "Main St", "2,3,7", "N,Y,Y"), (t.Name, t.Loc, t.Sections, t.PageBreaks));
    });

    [Fact]
    public Task A_JSA_that_fails_to_save_shows_an_error_and_stays_on_its_page() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var t = Seed(store, "Roof repair");
        var tab = await Open(host, t.Id);
        tab.Name = "Roof repair, north wing";
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => tab.SaveCommand.ExecuteAsync(null)));
        // The failed save leaves the server's name unchanged and clears the busy flag.
        Assert.Equal(("Roof repair", false), (t.Name, tab.IsBusy));

        await Shell.Current.GoToAsync("..");
        var create = await CreateNew(host, AppResources.JSASourceStandard);
        create.Name = "Trench dig";
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => create.SaveNewCommand.ExecuteAsync(null)));
        Assert.Equal(("Trench dig", false), (create.Name, create.IsBusy));
        // A failed create keeps the typed name and stays on the create page.
        Assert.IsType<CreateNewPage>(Shell.Current.CurrentPage);
    });

    [Fact]
    public Task Delete_asks_first_and_removes_the_JSA_from_the_server() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var t = Seed(store, "Roof repair");
        var tab = await Open(host, t.Id);
        // Answering Cancel keeps the JSA.
        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await tab.DeleteCommand.ExecuteAsync(null);
        Assert.Contains(t, store.Db.Topics);

        // With no answer queued, the delete proceeds, as the assertions show.
        await tab.DeleteCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleDeleteSuccessJSA}'", LastAlert(host));
        Assert.DoesNotContain(t, store.Db.Topics);
        await host.Until(() => Shell.Current.CurrentPage is ListPage);
    });

    [Fact]
    public Task Clone_copies_the_JSA_on_the_server_and_goes_back() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var t = Seed(store, "Roof repair");
        var tab = await Open(host, t.Id);
        Assert.True(tab.CloneCommand.CanExecute(null));
        await tab.CloneCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleCloneSuccessJSA}'", LastAlert(host));
        // The clone is named "Copy of " followed by the original name and is listed after the
        // original.
        Assert.Equal(["Roof repair", "Copy of Roof repair"], store.Db.Topics.Where(x => x.Type == 1).Select(x => x.Name));
        await host.Until(() => Shell.Current.CurrentPage is ListPage);
    });
}
