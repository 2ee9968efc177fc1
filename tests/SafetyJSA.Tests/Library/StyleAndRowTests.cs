/*
 * UI tests run inside a shared MAUI collection. They check that library controls and Syncfusion
 * pickers take their look from the library's default styles, and that AlternateRowColorViewCell
 * alternates background colours. ShownColors builds the templated cells, flattening groups when
 * grouping is on. It raises each cell's appearing event before reading the colour the cell ends up
 * with.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Controls;
using Quararel.Maui.Resources;
using Syncfusion.Maui.Picker;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class StyleAndRowTests
{
	[Fact]
	public void Controls_and_pickers_take_the_library_styles() => MauiUi.Run(() =>
	{
		// The header label shows HeaderText with a colon appended and a bold font.
		var header = MauiUi.Find<Label>(new SafetyChecklistCheckboxList { HeaderText = "Checks" }).First();
		Assert.Equal(FontAttributes.Bold, header.FontAttributes);
		Assert.Equal("Checks:", header.Text);

		// The style is fetched by key from the shared resource dictionary. BackgroundColor and the
		// Background brush are asserted separately because the style gives them different values.
		var picker = new SfDatePicker { Style = (Style)DefaultStyles.SharedInstance["DatePickerSFDatePickerStyle"] };
		Assert.Equal(Colors.White, picker.BackgroundColor);
		Assert.Equal(Color.FromArgb("#0A9C4A"), ((SolidColorBrush)picker.Background).Color);
	});

	[Fact]
	public void Rows_alternate_colours_and_restart_in_each_group() => MauiUi.Run(() =>
	{
		var list = new ListView
		{
			ItemTemplate = new DataTemplate(() => new AlternateRowColorViewCell { EvenColor = Colors.White, UnevenColor = Colors.LightGray, View = new Label() }),
			ItemsSource = new[] { "a", "b", "c" },
		};
		// Row 0 is even (white), row 1 is uneven (light grey) and row 2 is even again.
		Assert.Equal(new[] { Colors.White, Colors.LightGray, Colors.White }, ShownColors(list, 3));

		list.IsGroupingEnabled = true;
		list.ItemsSource = new[] { new List<string> { "a", "b" }, new List<string> { "c" } };
		// The groups are {a, b} and {c}, so "c" is at index 0 of its own group and comes out
		// white.
		Assert.Equal(new[] { Colors.White, Colors.LightGray, Colors.White }, ShownColors(list, 3));
	});

	static IEnumerable<Color> ShownColors(ListView list, int count)
	{
		// With grouping on, TemplatedItems.Count is the number of groups, and GetGroup(g) gives
		// the cells of group g.
		var cells = list.TemplatedItems.IsGroupingEnabled
			? Enumerable.Range(0, list.TemplatedItems.Count).SelectMany(g => ((ITemplatedItemsList<Cell>)list.TemplatedItems).GetGroup(g).Cast<AlternateRowColorViewCell>())
			: list.TemplatedItems.Cast<AlternateRowColorViewCell>();
		// Each colour is read only after SendAppearing, which is when the cell applies its even or
		// uneven colour.
		return cells.Take(count).Select(cell => { ((ICellController)cell).SendAppearing(); return cell.BackgroundColor; }).ToList();
	}
}
