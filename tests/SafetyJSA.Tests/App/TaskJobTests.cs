/*
 * Drives the JSA edit page headlessly to add, rename, move and delete a JSA's tasks and to tick
 * hazards and controls with notes and risk, then checks both the test server's store and what the
 * JSA tab shows. Each test seeds a JSA with Jsa or OfflineJsa and opens it with OpenJsa. The
 * editors are reached through Open, which runs a navigating command and waits for the new page and
 * its view model to settle. The server's lists are always read under lock(store), the same lock
 * Jsa takes to add rows. Confirmation answers are queued on host.Alerts before the command, and
 * LastAlert reads the dialog that followed. The offline test switches the data provider to SQLite
 * and checks the saved rows through its sync queries.
 */
using Headless;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Tasks;
using SafetyJSA.Views;
using static SafetyJSA.Tests.App.AppHost;

namespace SafetyJSA.Tests.App;

/// <summary>Jobs 21-25 and the JSA tab: a JSA's tasks, hazards and controls, from the edit page against the server stand-in.</summary>
[Collection("App")]
public class TaskJobTests
{
    /// <summary>A JSA of the seeded account in the server's store; returns its id.</summary>
    internal static int Jsa(Store store)
    {
        // Holding the store's lock keeps this insert whole for anything reading the same lists at
        // the same time; the tests take the same lock whenever they read the store.
        lock (store)
        {
            // Sections and PageBreaks each hold seven comma-separated entries, one per section;
            // Next supplies a fresh id for the new row.
            var t = new Topic { Id = store.Db.Next(), AccountId = 1, Name = "Roof repair", Sections = "1,2,3,4,5,6,7", PageBreaks = "N,N,N,N,N,N,N", Changed = DateTime.Now };
            store.Db.Topics.Add(t);
            return t.Id;
        }
    }

    /// <summary>Opens the JSA as the list does (route edit?id=&isnew=false) and waits for the JSA tab to load.</summary>
    internal static async Task<EditViewModel> OpenJsa(HeadlessHost host, int id)
    {
        // The same route the list uses; isnew=false opens an existing JSA instead of creating one.
        await Shell.Current.GoToAsync($"edit?id={id}&isnew=false");
        // The property pattern checks the page type, its binding context and a non-null
        // TrainingViewModel.Name; that name being set is taken as the sign that the JSA tab has
        // loaded the JSA.
        await host.Until(() => Shell.Current.CurrentPage is EditPage { BindingContext: EditViewModel { TrainingViewModel.Name: not null } });
        return (EditViewModel)Shell.Current.CurrentPage.BindingContext;
    }

    /// <summary>Runs go (a command that navigates) and waits until the page it opens has appeared and loaded.</summary>
    internal static async Task<T> Open<T>(HeadlessHost host, Func<Task> go) where T : BaseViewModel
    {
        // The log position before go, so that only page lines logged after it count and an earlier
        // page of the same type cannot end the wait.
        var seen = host.Log.Count;
        await go();
        // Both conditions must hold: the current page is bound to a T, and that page's line has
        // been logged since seen.
        await host.Until(() => Shell.Current.CurrentPage?.BindingContext is T &&
            host.Log.Skip(seen).Contains($"page {Shell.Current.CurrentPage.GetType().Name}"));
        var vm = (T)Shell.Current.CurrentPage.BindingContext;
        // Then waits for the view model's busy flag to clear, which covers the page's own loading
        // after it appears.
        await host.Until(() => !vm.IsBusy);
        return vm;
    }

    /// <summary>Downloads the reference lists (Download tab), switches to offline as the Account tab does and makes an
    /// offline JSA; returns the SQLite provider and the JSA's (negative) id.</summary>
    internal static async Task<(SqliteDatabase, int)> OfflineJsa(HeadlessHost host)
    {
        // A new SettingsViewModel runs the download without opening the Settings page; the alert
        // checked next confirms that it finished.
        await new SettingsViewModel().DownloadDatabasesCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleDatabasesDownloaded}'", LastAlert(host));
        // OnlineStatus must be set before SetupDataProvider runs, because that call picks the
        // provider the next line expects to be a SqliteDatabase.
        Splat.Locator.Current.GetService<IVariables>().OnlineStatus = "offline";
        SafetyJSA.App.SetupDataProvider();
        var db = (SqliteDatabase)Splat.Locator.Current.GetService<IDataProviderObservable>().CurrentDataProvider;
        // A topic with one section, saved with id 0 as a new JSA; the offline store is expected to
        // hand out a negative id, which the next assert checks.
        var id = await db.Save(new Models.Topic { Name = "Offline roof repair", Sections = [new() { SectionId = 2, ForcePageBreak = "N" }] }, 0);
        Assert.True(id < 0);
        return (db, id);
    }

    /// <summary>Taps the row of the current page that shows text, as a finger runs its TapGestureRecognizer.</summary>
    internal static Task Tap(string text)
    {
        // The first label whose text matches exactly; if there is none, First throws and the test
        // fails.
        Element e = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Label>().First(l => l.Text == text);
        while (e is not View { GestureRecognizers.Count: > 0 }) e = e.Parent;
        // e is now the label or its nearest ancestor view that has gesture recognizers; Single
        // requires exactly one tap recognizer there.
        var tap = ((View)e).GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // Runs the bound command with its parameter, as a tap does. The returned task is already
        // complete, so callers such as Open must wait for the command's effects themselves.
        tap.Command.Execute(tap.CommandParameter);
        return Task.CompletedTask;
    }

    /// <summary>The texts of the visible labels of the current page.</summary>
    internal static List<string> Shown() =>
        Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Label>().Where(l => l.IsVisible && l.Text != null).Select(l => l.Text).ToList();

    /// <summary>Picks a risk level in the hazard's drop-down on the hazards page.</summary>
    static void PickRisk(object hazard, string text)
    {
        // Matching on BindingContext picks the drop-down of this hazard's row out of every row on
        // the page.
        var list = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.DropDownList>().Single(d => d.BindingContext == hazard);
        // Selects the entry whose text equals the localized risk name, for example
        // AppResources.DdlItemHigh, which the hazards test expects the server to store as risk 3.
        list.SelectedItem = list.ItemsSource.Cast<Quararel.Maui.Models.DropDownListItem>().Single(i => i.Text == text);
    }


    [Fact]
    public Task Tasks_are_added_renamed_moved_and_deleted_and_the_JSA_tab_lists_them() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var edit = await OpenJsa(host, id);
        var vm = await Open<AddEditTasksViewModel>(host, () => edit.TrainingViewModel.AddEditTasksCommand.ExecuteAsync(null));
        // Reads this JSA's task rows under the lock, ordered by Number, as (number, name) pairs.
        List<(int, string)> Server() { lock (store) return store.Db.Tasks.Where(t => t.TopicId == id).OrderBy(t => t.Number).Select(t => (t.Number, t.Name)).ToList(); }

        await vm.SaveCommand.ExecuteAsync(null);                       // blank text: ignored
        Assert.Empty(Server());
        foreach (var name in new[] { "Set up the ladder", "Climb to the roof" })
        {
            vm.NewTaskText = name;
            await vm.SaveCommand.ExecuteAsync(null);
        }
        // Tasks are numbered in the order they are saved, starting at 1.
        Assert.Equal([(1, "Set up the ladder"), (2, "Climb to the roof")], Server());

        // Editing Tasks[1] loads its name into NewTaskText and turns IsEditing on, as the assert
        // after the second EditCommand shows.
        await vm.EditCommand.ExecuteAsync(vm.Tasks[1]);
        vm.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);  // back while editing only leaves edit mode
        Assert.False(vm.IsEditing);
        Assert.IsType<AddEditTasksPage>(Shell.Current.CurrentPage);
        await vm.EditCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.Equal((true, "Climb to the roof"), (vm.IsEditing, vm.NewTaskText));
        vm.NewTaskText = "Climb the ladder";
        // In edit mode, Save renames the task in place and it keeps its number 2.
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(vm.IsEditing);
        Assert.Equal([(1, "Set up the ladder"), (2, "Climb the ladder")], Server());

        // The first task cannot move up and the last cannot move down, so the commands refuse at
        // both ends of the list.
        Assert.False(vm.MoveUpCommand.CanExecute(vm.Tasks[0]));
        Assert.False(vm.MoveDownCommand.CanExecute(vm.Tasks[1]));
        // Moving task 2 up swaps the two numbers, so the renamed task becomes number 1 on the
        // server.
        await vm.MoveUpCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.StartsWith($"alert '{AppResources.TitleMoveTask}'", LastAlert(host));
        Assert.Equal([(1, "Climb the ladder"), (2, "Set up the ladder")], Server());

        // Cancel at the confirmation leaves both tasks on the server.
        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await vm.DeleteCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.Equal(2, Server().Count);
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        // After Delete is confirmed, Tasks[1], "Set up the ladder" at number 2, is removed; the
        // remaining task keeps number 1.
        await vm.DeleteCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.StartsWith($"alert '{AppResources.MsgDeleteSuccessTask}'", LastAlert(host));
        Assert.Equal([(1, "Climb the ladder")], Server());
        // The deleted task also leaves the page's own list.
        Assert.Single(vm.Tasks);

        // Back from the task list returns to the edit page, whose JSA tab then shows the one task
        // with the Task label and its number.
        vm.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        await host.Until(() => edit.TrainingViewModel.Tasks.Count == 1 && Shell.Current.CurrentPage is EditPage);
        Assert.Equal($"{AppResources.LblTask} (1): Climb the ladder", edit.TrainingViewModel.Tasks[0].Name);
    });

    [Fact]
    public Task A_task_that_fails_to_save_shows_an_error_and_keeps_its_text() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var edit = await OpenJsa(host, id);
        var vm = await Open<AddEditTasksViewModel>(host, () => edit.TrainingViewModel.AddEditTasksCommand.ExecuteAsync(null));
        vm.NewTaskText = "Set up the ladder";
        // WithoutServer returns the dialog shown while the server cannot be reached; it must be
        // the app's error alert.
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => vm.SaveCommand.ExecuteAsync(null)));
        // The typed text is kept for another try, and the busy flag is cleared after the failure.
        Assert.Equal(("Set up the ladder", false), (vm.NewTaskText, vm.IsBusy));
        lock (store) Assert.DoesNotContain(store.Db.Tasks, t => t.TopicId == id);
    });

    [Fact]
    public Task Hazards_and_controls_are_added_with_notes_and_risk_and_removed_and_the_JSA_tab_shows_them_under_their_task() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        int taskId;
        // The task is seeded straight into the store; taskId keeps its id for the server queries
        // below.
        lock (store) store.Db.Tasks.Add(new JsaTask { Id = taskId = store.Db.Next(), TopicId = id, Number = 1, Name = "Replace shingles" });
        var edit = await OpenJsa(host, id);
        var tab = edit.TrainingViewModel;
        await host.Until(() => tab.Tasks.Count == 1);
        // A task with no hazard shows a placeholder hazard row labelled Enter hazard, which the
        // Tap below uses to open the hazards page.
        Assert.Equal(AppResources.LblEnterHazard, tab.Tasks[0].Hazards[0].Name);

        // 23: a new hazard for the library (an empty text is ignored)
        var hazards = await Open<AddEditHazardsViewModel>(host, () => Tap(AppResources.LblEnterHazard));
        Assert.True(hazards.CanAddHazards);
        Assert.Equal("Replace shingles", hazards.CurrentTask.Name);
        // Counts the dialogs before the empty save, so the assert after it proves that no dialog
        // appeared.
        var alerts = host.Log.Count(l => l.StartsWith("alert "));
        hazards.NewHazard = "";
        await hazards.SaveNewHazardCommand.ExecuteAsync(null);
        Assert.Equal(alerts, host.Log.Count(l => l.StartsWith("alert ")));
        hazards.NewHazard = "Wet roof";
        await hazards.SaveNewHazardCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSuccessSavedHazard}'", LastAlert(host));
        // A successful save clears the input, ready for the next name.
        Assert.Equal("", hazards.NewHazard);

        // 22: two hazards with notes and risk
        var falling = hazards.Hazards.Single(h => h.Name == "Falling objects");
        (falling.IsSelected, falling.Notes) = (true, "Tether tools");
        // High is expected to be stored as risk 3 and Low, set below, as risk 1.
        PickRisk(falling, AppResources.DdlItemHigh);
        var wet = hazards.Hazards.Single(h => h.Name == "Wet roof");
        wet.IsSelected = true;
        PickRisk(wet, AppResources.DdlItemLow);
        // UpdateAllCommand saves the ticked hazards and returns to the edit page; the wait also
        // needs both hazards on the task before the store is read.
        await hazards.UpdateAllCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Tasks.Count == 1 && tab.Tasks[0].Hazards.Count == 2);
        // Each hazard linked to this task as (name, notes, risk), with names looked up in the
        // hazard library and the list sorted by name.
        List<(string, string, int)> ServerHazards() { lock (store) return store.Db.TaskHazards.Where(l => l.ParentId == taskId)
            .Select(l => (store.Db.Hazards.First(h => h.Id == l.ItemId).Name, l.Notes, l.Risk)).OrderBy(x => x.Item1).ToList(); }
        // Wet roof got no notes, so an empty string is stored.
        Assert.Equal([("Falling objects", "Tether tools", 3), ("Wet roof", "", 1)], ServerHazards());
        var shown = tab.Tasks[0].Hazards.Single(h => h.Name == $"{AppResources.LblHazard}: Falling objects");
        // Risk 3 is shown on the tab as the letter H.
        Assert.Equal(("H", "Tether tools"), (shown.RiskLetter, shown.Notes));
        // A hazard with no controls gets one placeholder control row.
        Assert.Equal(AppResources.LblEnterControl, shown.Controls.Single().Name);

        // 25 and 24: a new control for the library, then two controls of that hazard, one with notes
        var controls = await Open<AddEditControlsViewModel>(host, () => Tap(AppResources.LblEnterControl));
        // Tapping that placeholder under Falling objects opens the controls page for that hazard.
        Assert.Equal("Falling objects", controls.Hazard.Name);
        Assert.True(controls.CanAddControls);
        controls.NewControl = "Toe boards at the eaves";
        await controls.SaveNewControlCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSuccessSavedControl}'", LastAlert(host));
        var toeBoards = controls.Controls.Single(c => c.Name == "Toe boards at the eaves");
        (toeBoards.IsSelected, toeBoards.Notes) = (true, "Both sides");
        controls.Controls.Single(c => c.Name == "Wear a hard hat").IsSelected = true;
        await controls.UpdateCommand.ExecuteAsync(null);
        // The wait needs both hazards back on the tab and one of them holding the two controls.
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Tasks.Count == 1 && tab.Tasks[0].Hazards.Count == 2
            && tab.Tasks[0].Hazards.Any(h => h.Controls.Count == 2));
        // For each control link, finds its parent task-hazard only if that parent belongs to this
        // task; links under other tasks get null and are dropped. The result is (hazard, control,
        // notes), sorted by control name.
        List<(string, string, string)> ServerControls() { lock (store) return store.Db.TaskControls
            .Select(l => (th: store.Db.TaskHazards.FirstOrDefault(h => h.Id == l.ParentId && h.ParentId == taskId), l))
            .Where(x => x.th != null).Select(x => (store.Db.Hazards.First(h => h.Id == x.th.ItemId).Name, store.Db.Controls.First(c => c.Id == x.l.ItemId).Name, x.l.Notes))
            .OrderBy(x => x.Item2).ToList(); }
        Assert.Equal([("Falling objects", "Toe boards at the eaves", "Both sides"), ("Falling objects", "Wear a hard hat", "")], ServerControls());
        shown = tab.Tasks[0].Hazards.Single(h => h.Name == $"{AppResources.LblHazard}: Falling objects");
        // Order() makes the check independent of the order in which the tab lists the controls.
        Assert.Equal([$"{AppResources.LblControl}: Toe boards at the eaves", $"{AppResources.LblControl}: Wear a hard hat"], shown.Controls.Select(c => c.Name).Order());
        Assert.Equal("Both sides", shown.Controls.Single(c => c.Name.EndsWith("eaves")).Notes);
        var labels = Shown();                                           // the JSA tab's rows, in order
        // The nine labels after the task row are the hazard, its risk letter, its notes, then each
        // control with its notes, and finally the second hazard with its letter and placeholder
        // control.
        var from = labels.IndexOf($"{AppResources.LblTask} (1): Replace shingles");
        Assert.Equal([$"{AppResources.LblHazard}: Falling objects", "H", "Tether tools", $"{AppResources.LblControl}: Toe boards at the eaves", "Both sides",
            $"{AppResources.LblControl}: Wear a hard hat", $"{AppResources.LblHazard}: Wet roof", "L", AppResources.LblEnterControl], labels.Skip(from + 1).Take(9));

        // removing: a control unticked, then a hazard unticked
        controls = await Open<AddEditControlsViewModel>(host, () => tab.AddEditControlsCommand.ExecuteAsync(shown.Controls[0]));
        // Opened from a shown control row, the page edits that hazard's controls; unticking one
        // removes its link when saved.
        controls.Controls.Single(c => c.Name == "Wear a hard hat").IsSelected = false;
        await controls.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage);
        Assert.Equal([("Falling objects", "Toe boards at the eaves", "Both sides")], ServerControls());
        // Opened from the shown hazard row, the page edits all of its task's hazards; unticking
        // Wet roof deletes that link.
        hazards = await Open<AddEditHazardsViewModel>(host, () => tab.AddEditHazardsCommand.ExecuteAsync(shown));
        hazards.Hazards.Single(h => h.Name == "Wet roof").IsSelected = false;
        await hazards.UpdateAllCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage);
        // Only Falling objects is left, with its notes and risk unchanged.
        Assert.Equal([("Falling objects", "Tether tools", 3)], ServerHazards());
    });

    [Fact]
    public Task Offline_tasks_hazards_and_controls_are_kept_in_SQLite_and_shown_on_the_JSA_tab() => AppHost.RunLoggedIn(async (host, store) =>
    {
        // The JSA exists only in SQLite, under the negative id OfflineJsa returned.
        var (db, id) = await OfflineJsa(host);
        var tab = (await OpenJsa(host, id)).TrainingViewModel;

        var tasks = await Open<AddEditTasksViewModel>(host, () => tab.AddEditTasksCommand.ExecuteAsync(null));
        foreach (var name in new[] { "Set up the ladder", "Climb to the roof", "Check the gutters" })
        {
            tasks.NewTaskText = name;
            await tasks.SaveCommand.ExecuteAsync(null);
        }
        // Moving the first task down swaps it with the second, so the order becomes Climb, Set up,
        // Check.
        await tasks.MoveDownCommand.ExecuteAsync(tasks.Tasks[0]);
        Assert.StartsWith($"alert '{AppResources.TitleMoveDownTask}'", LastAlert(host));
        // After the move, Tasks[2] is Check the gutters, which is renamed here.
        await tasks.EditCommand.ExecuteAsync(tasks.Tasks[2]);
        tasks.NewTaskText = "Clean the gutters";
        await tasks.SaveCommand.ExecuteAsync(null);
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        // Deletes Tasks[1], Set up the ladder, once the queued Delete answers the confirmation;
        // the assert below expects the others to keep numbers 1 and 3 without renumbering.
        await tasks.DeleteCommand.ExecuteAsync(tasks.Tasks[1]);
        Assert.Equal([(1, "Climb to the roof"), (3, "Clean the gutters")], (await db.GetTasksForSync(id)).Select(t => (t.Number, t.Name)));
        // Offline tasks carry negative ids, like the offline JSA itself.
        Assert.All(await db.GetTasksForSync(id), t => Assert.True(t.TaskId < 0));
        tasks.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Tasks.Count == 2);

        var task = tab.Tasks[0];
        // Opened from the first task's placeholder hazard row.
        var hazards = await Open<AddEditHazardsViewModel>(host, () => tab.AddEditHazardsCommand.ExecuteAsync(task.Hazards[0]));
        Assert.False(hazards.CanAddHazards);                            // the library grows online only
        var falling = hazards.Hazards.Single(h => h.Name == "Falling objects");
        (falling.IsSelected, falling.Notes, falling.RiskLevel) = (true, "Tether tools", 2);
        // RiskLevel 2 is set directly instead of through the drop-down, and the tab is expected to
        // show it as the letter M.
        await hazards.UpdateAllCommand.ExecuteAsync(null);
        // A non-zero HazardId shows that the saved hazard has replaced the placeholder row.
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Tasks.Count == 2 && tab.Tasks[0].Hazards[0].HazardId != 0);
        // The saved hazard row of this task, read back through the sync query; Single requires
        // exactly one.
        var saved = (await db.GetTaskHazardsForSync(id, task.TaskId)).Single();
        Assert.Equal(("Tether tools", 2), (saved.Notes, saved.RiskLevel));

        var shown = tab.Tasks[0].Hazards.Single();
        Assert.Equal(("M", $"{AppResources.LblHazard}: Falling objects"), (shown.RiskLetter, shown.Name));
        var controls = await Open<AddEditControlsViewModel>(host, () => tab.AddEditControlsCommand.ExecuteAsync(shown.Controls[0]));
        Assert.False(controls.CanAddControls);
        var hat = controls.Controls.Single(c => c.Name == "Wear a hard hat");
        (hat.IsSelected, hat.Notes) = (true, "Chin strap on");
        await controls.UpdateCommand.ExecuteAsync(null);
        // As with the hazard, a non-zero ControlId shows that the saved control has replaced the
        // placeholder.
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Tasks.Count == 2 && tab.Tasks[0].Hazards[0].Controls[0].ControlId != 0);
        // The control's notes are stored under the task-hazard row saved above.
        Assert.Equal("Chin strap on", (await db.GetTaskHazardControlsForSync(id, task.TaskId, saved.TaskHazardId)).Single().Notes);
        Assert.Equal(($"{AppResources.LblControl}: Wear a hard hat", "Chin strap on"), (tab.Tasks[0].Hazards[0].Controls[0].Name, tab.Tasks[0].Hazards[0].Controls[0].Notes));
    });
}
