using JsaServer;
using Microsoft.Maui.Controls;
using Quararel.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Chemical;
using SafetyJSA.ViewModels.PPE;
using SafetyJSA.ViewModels.Training;
using SafetyJSA.Views;
using static SafetyJSA.Tests.App.TaskJobTests;

namespace SafetyJSA.Tests.App;

/// <summary>Jobs 26-33: a JSA's PPE, training, chemicals, photos, workers and signatures, from the edit page against the server stand-in.</summary>
[Collection("App")]
public class PartsJobTests
{
    static List<(string, string)> Chosen(Store store, List<Item> catalogue, List<Link> links, int topicId)
    {
        lock (store) return links.Where(l => l.ParentId == topicId).Select(l => (catalogue.First(i => i.Id == l.ItemId).Desc, l.Notes)).OrderBy(x => x.Desc).ToList();
    }

    [Fact]
    public Task Required_PPE_and_training_are_ticked_with_notes_and_unticked() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var tab = (await OpenJsa(host, id)).TrainingViewModel;

        var ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        var glasses = ppe.PPE.Single(p => p.Description == "Safety glasses");
        (glasses.IsSelected, glasses.Notes) = (true, "Tinted outdoors");
        ppe.PPE.Single(p => p.Description == "Hard hat").IsSelected = true;
        await ppe.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.PPE.Count == 2);
        Assert.Equal([("Hard hat", ""), ("Safety glasses", "Tinted outdoors")], Chosen(store, store.Db.Ppe, store.Db.TopicPpe, id));
        ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        ppe.PPE.Single(p => p.Description == "Hard hat").IsSelected = false;
        await ppe.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.PPE.Count == 1);
        Assert.Equal([("Safety glasses", "Tinted outdoors")], Chosen(store, store.Db.Ppe, store.Db.TopicPpe, id));

        var training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        var fall = training.Trainings.Single(t => t.Description == "Fall protection");
        (fall.IsSelected, fall.Notes) = (true, "Refresher this year");
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = true;
        await training.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Trainings.Count == 2);
        Assert.Equal([("Fall protection", "Refresher this year"), ("First aid", "")], Chosen(store, store.Db.Training, store.Db.TopicTraining, id));
        training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = false;
        await training.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Trainings.Count == 1);
        Assert.Equal([("Fall protection", "Refresher this year")], Chosen(store, store.Db.Training, store.Db.TopicTraining, id));
    });

    [Fact]
    public Task Chemicals_are_searched_added_and_deleted_after_a_confirm() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var tab = (await OpenJsa(host, id)).TrainingViewModel;
        var vm = await Open<AddEditChemicalViewModel>(host, () => tab.AddEditChemicalCommand.ExecuteAsync(null));
        Assert.Equal(3, vm.Chemicals.Count);
        Assert.False(vm.AddCommand.CanExecute(null));

        vm.SearchTerms = "acid";
        vm.SearchChemicalsCommand.Execute(null);
        await host.Until(() => !vm.IsBusy);
        vm.SelectedChemical = vm.Chemicals.Single();
        await host.Until(() => vm.AddCommand.CanExecute(null));
        await vm.AddCommand.ExecuteAsync(null);
        Assert.Null(vm.SelectedChemical);
        Assert.Equal(("Muriatic acid", "Corrosive"), (vm.TopicChemicals.Single().Name, vm.TopicChemicals.Single().Hazard));
        lock (store) Assert.Equal(["Muriatic acid"], store.Db.TopicChemicals.Where(l => l.ParentId == id).Select(l => l.Name));

        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await vm.DeleteCommand.ExecuteAsync(vm.TopicChemicals[0]);
        Assert.Single(vm.TopicChemicals);
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        await vm.DeleteCommand.ExecuteAsync(vm.TopicChemicals[0]);
        Assert.Empty(vm.TopicChemicals);
        lock (store) Assert.DoesNotContain(store.Db.TopicChemicals, l => l.ParentId == id);
    });
}
