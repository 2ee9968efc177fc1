/*
 * Exercises the two checkbox list controls by binding each one to a fresh list of items on a
 * throwaway page and driving the ColoredCheckbox views found in its visual tree. A tick made on a
 * box or on an item must reach the other side and the SelectedItems list. The safety checklist
 * must lock its unticked boxes once two are ticked, and separate instances must not share ticks,
 * locks or selections.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Controls;
using Quararel.Maui.Models;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class CheckboxListTests
{
	/// <summary>
	/// Builds count items valued and labelled from 1 upward, so Items(3) gives values 1, 2 and 3.
	/// </summary>
	static List<CheckboxListItem> Items(int count) =>
		Enumerable.Range(1, count).Select(i => new CheckboxListItem { Value = i.ToString(), Label = "Item " + i }).ToList();

	/// <summary>
	/// Picks the ItemsSource property by control type, binds it to the Items path and places the
	/// control on a page whose context holds the items; a null selected skips setting
	/// SelectedItems.
	/// </summary>
	static T Bound<T>(T list, List<CheckboxListItem> items, List<object> selected) where T : View
	{
		var property = list is CheckboxList ? CheckboxList.ItemsSourceProperty : SafetyChecklistCheckboxList.ItemsSourceProperty;
		list.SetBinding(property, "Items");
		if (selected is not null)
			list.SetValue(list is CheckboxList ? CheckboxList.SelectedItemsProperty : SafetyChecklistCheckboxList.SelectedItemsProperty, selected);
		return MauiUi.OnPage(list, new { Items = items });
	}

	[Fact]
	public void CheckboxList_keeps_SelectedItems_and_items_in_step_with_the_boxes() => MauiUi.Run(() =>
	{
		var items = Items(3);
		var selected = new List<object>();
		var list = Bound(new CheckboxList { HeaderText = "Sections" }, items, selected);
		var boxes = MauiUi.Find<ColoredCheckbox>(list);
		Assert.Equal(3, boxes.Count);
		Assert.True(list.IsHeaderVisible);

		boxes[1].IsChecked = true;                // the user ticks the second box
		items[2].IsChecked = true;                // the view model ticks the third item
		// Both ticks, the one from the box and the one from the item, land in the same list in
		// tick order.
		Assert.Equal(new object[] { items[1], items[2] }, selected);
		Assert.True(items[1].IsChecked);
		Assert.True(boxes[2].IsChecked);

		boxes[1].IsChecked = false;
		Assert.Equal(new object[] { items[2] }, selected);
		Assert.False(items[1].IsChecked);
	});

	[Fact]
	public void SafetyChecklist_locks_the_unticked_boxes_once_two_are_ticked_and_unlocks_on_untick() => MauiUi.Run(() =>
	{
		var items = Items(4);
		var selected = new List<object>();
		var list = Bound(new SafetyChecklistCheckboxList(), items, selected);
		var boxes = MauiUi.Find<ColoredCheckbox>(list);

		boxes[0].IsChecked = true;
		Assert.DoesNotContain(boxes, b => b.IsReadOnly);
		boxes[2].IsChecked = true;
		// With boxes 0 and 2 ticked the limit of two is reached, so only the unticked boxes 1 and
		// 3 become read-only and their labels turn gray.
		Assert.Equal(new[] { false, true, false, true }, boxes.Select(b => b.IsReadOnly));
		Assert.Equal(Colors.Gray, boxes[1].LabelTextColor);

		boxes[0].IsChecked = false;
		Assert.DoesNotContain(boxes, b => b.IsReadOnly);
		Assert.Equal(new object[] { items[2] }, selected);
	});

	[Fact]
	public void Two_checklists_keep_their_own_ticks_and_locks() => MauiUi.Run(() =>
	{
		var first = MauiUi.Find<ColoredCheckbox>(Bound(new SafetyChecklistCheckboxList(), Items(3), null));
		var second = MauiUi.Find<ColoredCheckbox>(Bound(new SafetyChecklistCheckboxList(), Items(3), null));

		first[0].IsChecked = first[1].IsChecked = true;
		second[0].IsChecked = true;
		Assert.True(first[2].IsReadOnly);
		Assert.DoesNotContain(second, b => b.IsReadOnly);
	});

	[Fact]
	public void Two_checkbox_lists_keep_their_own_selections() => MauiUi.Run(() =>
	{
		var first = Bound(new CheckboxList(), Items(2), null);
		var second = Bound(new CheckboxList(), Items(2), null);

		MauiUi.Find<ColoredCheckbox>(first)[0].IsChecked = true;
		Assert.Single(first.SelectedItems);
		Assert.Empty(second.SelectedItems);
	});

	[Fact]
	public void SafetyChecklist_holds_only_the_shown_boxes_after_its_context_changes() => MauiUi.Run(() =>
	{
		var list = Bound(new SafetyChecklistCheckboxList(), Items(4), null);
		// Replacing the context rebuilds the boxes from three items, and the lock and the
		// CheckboxList property must reflect only those three, not the four built first.
		list.BindingContext = new { Items = Items(3) };
		var boxes = MauiUi.Find<ColoredCheckbox>(list);

		boxes[0].IsChecked = boxes[1].IsChecked = true;
		Assert.True(boxes[2].IsReadOnly);
		Assert.Equal(boxes, list.CheckboxList);
	});
}
