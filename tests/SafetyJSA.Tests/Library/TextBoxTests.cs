/*
 * TextBox tests use a small search view model as the page's binding context. They check that typed
 * text flows into SearchTerms and that the Entry's completed event runs the bound return command.
 * They also cover the inline header turning into the placeholder, MaxLength truncating assigned
 * text, and the clear button emptying the bound value.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Quararel.Maui.Controls;
using Quararel.Maui.Models.Enums;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class TextBoxTests
{
	/// <summary>
	/// Each run of the command appends the current SearchTerms to Searched, in order, so a test can
	/// see exactly what return triggered.
	/// </summary>
	class SearchViewModel
	{
		public string SearchTerms { get; set; }

		public List<string> Searched { get; } = new();

		public IAsyncRelayCommand SearchCommand { get; }

		public SearchViewModel() => SearchCommand = new AsyncRelayCommand(() => { Searched.Add(SearchTerms); return Task.CompletedTask; });
	}

	/// <summary>
	/// The bindings are by property name only and resolve once MauiUi.OnPage sets vm as the binding
	/// context.
	/// </summary>
	static TextBox OnPage(SearchViewModel vm, TextBox box)
	{
		box.SetBinding(TextBox.TextProperty, nameof(vm.SearchTerms));
		box.SetBinding(TextBox.ReturnCommandProperty, nameof(vm.SearchCommand));
		return MauiUi.OnPage(box, vm);
	}

	[Fact]
	public void Typed_text_reaches_the_view_model_and_return_runs_the_command() => MauiUi.Run(() =>
	{
		var vm = new SearchViewModel();
		// Inline header display hides the separate header and shows HeaderText as the entry's
		// placeholder instead.
		var box = OnPage(vm, new TextBox { HeaderText = "Search my JSAs", HeaderDisplay = HeaderDisplay.Inline });
		var entry = MauiUi.Find<Entry>(box).Single();
		Assert.False(box.IsHeaderVisible);
		Assert.Equal("Search my JSAs", entry.Placeholder);

		entry.Text = "ladder";
		((IEntryController)entry).SendCompleted();
		Assert.Equal(new[] { "ladder" }, vm.Searched);
	});

	[Fact]
	public void MaxLength_caps_assigned_text_and_the_clear_button_empties_it() => MauiUi.Run(() =>
	{
		var vm = new SearchViewModel();
		var box = OnPage(vm, new TextBox { MaxLength = 5, AllowValueToBeCleared = true });
		var entry = MauiUi.Find<Entry>(box).Single();
		Assert.Equal(5, entry.MaxLength);

		// Seven characters are assigned with MaxLength 5, so only "abcde" reaches the view model
		// through the binding.
		box.Text = "abcdefg";
		Assert.Equal("abcde", vm.SearchTerms);
		Assert.True(box.ShowClearButton);

		((IButtonController)MauiUi.Find<Button>(box).Single()).SendClicked();
		Assert.Equal("", vm.SearchTerms);
		Assert.False(box.ShowClearButton);
	});
}
