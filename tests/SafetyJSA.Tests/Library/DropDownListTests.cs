/*
 * Binds a drop-down list to a view model of three chemicals and drives its inner entries, buttons
 * and collection view. Filtering must push text to the view model and run the search command, the
 * list height must follow the row count, and picking a row must set the selection, fill the value
 * entry and close the list.
 */
using Microsoft.Maui.Controls;
using Quararel.Maui.Controls;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class DropDownListTests
{
    class ChemicalsViewModel
    {
        public List<DropDownListItem> Chemicals { get; } = new()
        {
            new() { Value = "1", Text = "Acetone" }, new() { Value = "2", Text = "Bleach" }, new() { Value = "3", Text = "Chlorine" }
        };
        public object Selected { get; set; }
        public string SearchTerms { get; set; }
        public List<string> Searches { get; } = new();
        /// <summary>
        /// Each read builds a new command that records the current SearchTerms, so Searches shows
        /// what FilterText held when the command ran.
        /// </summary>
        public Command SearchCommand => new(() => Searches.Add(SearchTerms));
    }

    [Fact]
    public void The_filter_box_fills_FilterText_and_runs_FilterCommand_and_a_choice_closes_the_list() => MauiUi.Run(() =>
    {
        var vm = new ChemicalsViewModel();
        var list = new DropDownList { CanFilter = true, RowHeight = 80, HeaderText = "Chemical", HeaderDisplay = HeaderDisplay.Placeholder };
        list.SetBinding(DropDownList.ItemsSourceProperty, nameof(vm.Chemicals));
        list.SetBinding(DropDownList.SelectedItemProperty, new Binding(nameof(vm.Selected), BindingMode.TwoWay));
        list.SetBinding(DropDownList.FilterTextProperty, new Binding(nameof(vm.SearchTerms), BindingMode.TwoWay));
        list.SetBinding(DropDownList.FilterCommandProperty, nameof(vm.SearchCommand));
        MauiUi.OnPage(list, vm);
        var entries = MauiUi.Find<Entry>(list);
        // The first Entry in the visual tree is the filter box and the second shows the chosen
        // value.
        var (filter, value) = (entries[0], entries[1]);

        Assert.True(filter.IsVisible);
        filter.Text = "chlor";
        filter.SendCompleted();
        Assert.Equal(new[] { "chlor" }, vm.Searches);

        Assert.Equal("Chemical", value.Placeholder);
        // Three rows at a RowHeight of 80 give 240.
        Assert.Equal(3 * 80, list.CalculatedListHeight);
        // The last ImageButton in the tree opens the list.
        MauiUi.Find<ImageButton>(list)[^1].SendClicked();
        Assert.True(list.IsListVisible);
        MauiUi.Find<CollectionView>(list)[0].SelectedItem = vm.Chemicals[2];
        Assert.Same(vm.Chemicals[2], vm.Selected);
        Assert.Equal("Chlorine", value.Text);
        Assert.False(list.IsListVisible);

        list.CanFilter = false;
        Assert.False(filter.IsVisible);
    });
}
