/*
 * Binds a radio button list to an observable collection of format items. Checking a button must
 * make its item the only checked one and the selected item. The automatic layout must switch from
 * column to row once the collection grows past three items, while manual layout stays in a column.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Quararel.Maui.Controls;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class RadioButtonListTests
{
	class FormatViewModel
	{
		public ObservableCollection<RadioButtonListItem> Formats { get; } = new()
		{
			new RadioButtonListItem { Value = "1", Label = "PDF", Color = RadioButtonColor.Black },
			new RadioButtonListItem { Value = "2", Label = "Word", Color = RadioButtonColor.Black },
		};

		public object Selected { get; set; }
	}

	[Fact]
	public void Selecting_a_button_selects_its_item_alone_and_more_than_three_items_lay_out_in_rows() => MauiUi.Run(() =>
	{
		var vm = new FormatViewModel();
		var list = new RadioButtonList();
		list.SetBinding(RadioButtonList.ItemsSourceProperty, nameof(vm.Formats));
		list.SetBinding(RadioButtonList.SelectedItemProperty, nameof(vm.Selected));
		MauiUi.OnPage(list, vm);
		var buttons = MauiUi.Find<ColoredRadioButton>(list);
		Assert.Equal(FlexDirection.Column, list.ItemLayoutDirection);

		buttons[0].IsChecked = true;
		// Checking the second button must uncheck the first button and its item, leaving exactly
		// one checked item.
		buttons[1].IsChecked = true;
		Assert.Same(vm.Formats[1], vm.Selected);
		Assert.Equal(new[] { false, true }, vm.Formats.Select(x => x.IsChecked));
		Assert.False(buttons[0].IsChecked);

		vm.Formats.Add(new RadioButtonListItem { Value = "3" });
		Assert.Equal(FlexDirection.Column, list.ItemLayoutDirection);
		// The fourth item crosses the threshold, since three items still lay out as a column.
		vm.Formats.Add(new RadioButtonListItem { Value = "4" });
		Assert.Equal(FlexDirection.Row, list.ItemLayoutDirection);

		var manual = new RadioButtonList { ItemLayoutMode = RadioButtonListLayoutMode.Manual, ItemsSource = vm.Formats };
		Assert.Equal(FlexDirection.Column, manual.ItemLayoutDirection);
	});
}
