using Headless;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Tasks;
using SafetyJSA.Views;

namespace SafetyJSA.Tests.App;

/// <summary>Jobs 21-25 and the JSA tab: a JSA's tasks, hazards and controls, from the edit page against the server stand-in.</summary>
[Collection("App")]
public class TaskJobTests
{
    /// <summary>A JSA of the seeded account in the server's store; returns its id.</summary>
    internal static int Jsa(Store store)
    {
        lock (store)
        {
            var t = new Topic { Id = store.Db.Next(), AccountId = 1, Name = "Roof repair", Sections = "1,2,3,4,5,6,7", PageBreaks = "N,N,N,N,N,N,N", Changed = DateTime.Now };
            store.Db.Topics.Add(t);
            return t.Id;
        }
    }

    /// <summary>Opens the JSA as the list does (route edit?id=&isnew=false) and waits for the JSA tab to load.</summary>
    internal static async Task<EditViewModel> OpenJsa(HeadlessHost host, int id)
    {
        await Shell.Current.GoToAsync($"edit?id={id}&isnew=false");
        await host.Until(() => Shell.Current.CurrentPage is EditPage { BindingContext: EditViewModel { TrainingViewModel.Name: not null } });
        return (EditViewModel)Shell.Current.CurrentPage.BindingContext;
    }

    /// <summary>Runs go (a command that navigates) and waits until the page it opens has appeared and loaded.</summary>
    internal static async Task<T> Open<T>(HeadlessHost host, Func<Task> go) where T : BaseViewModel
    {
        var seen = host.Log.Count;
        await go();
        await host.Until(() => Shell.Current.CurrentPage?.BindingContext is T &&
            host.Log.Skip(seen).Contains($"page {Shell.Current.CurrentPage.GetType().Name}"));
        var vm = (T)Shell.Current.CurrentPage.BindingContext;
        await host.Until(() => !vm.IsBusy);
        return vm;
    }

    internal static string LastAlert(HeadlessHost host) => host.Log.Last(l => l.StartsWith("alert "));

    [Fact]
    public Task Tasks_are_added_renamed_moved_and_deleted_and_the_JSA_tab_lists_them() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var edit = await OpenJsa(host, id);
        var vm = await Open<AddEditTasksViewModel>(host, () => edit.TrainingViewModel.AddEditTasksCommand.ExecuteAsync(null));
        List<(int, string)> Server() { lock (store) return store.Db.Tasks.Where(t => t.TopicId == id).OrderBy(t => t.Number).Select(t => (t.Number, t.Name)).ToList(); }

        await vm.SaveCommand.ExecuteAsync(null);                       // blank text: ignored
        Assert.Empty(Server());
        foreach (var name in new[] { "Set up the ladder", "Climb to the roof" })
        {
            vm.NewTaskText = name;
            await vm.SaveCommand.ExecuteAsync(null);
        }
        Assert.Equal([(1, "Set up the ladder"), (2, "Climb to the roof")], Server());

        await vm.EditCommand.ExecuteAsync(vm.Tasks[1]);
        vm.NewTaskText = "Climb the ladder";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(vm.IsEditing);
        Assert.Equal([(1, "Set up the ladder"), (2, "Climb the ladder")], Server());

        Assert.False(vm.MoveUpCommand.CanExecute(vm.Tasks[0]));
        Assert.False(vm.MoveDownCommand.CanExecute(vm.Tasks[1]));
        await vm.MoveUpCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.StartsWith($"alert '{AppResources.TitleMoveTask}'", LastAlert(host));
        Assert.Equal([(1, "Climb the ladder"), (2, "Set up the ladder")], Server());

        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await vm.DeleteCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.Equal(2, Server().Count);
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        await vm.DeleteCommand.ExecuteAsync(vm.Tasks[1]);
        Assert.StartsWith($"alert '{AppResources.MsgDeleteSuccessTask}'", LastAlert(host));
        Assert.Equal([(1, "Climb the ladder")], Server());
        Assert.Single(vm.Tasks);

        vm.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        await host.Until(() => edit.TrainingViewModel.Tasks.Count == 1 && Shell.Current.CurrentPage is EditPage);
        Assert.Equal($"{AppResources.LblTask} (1): Climb the ladder", edit.TrainingViewModel.Tasks[0].Name);
    });
}
