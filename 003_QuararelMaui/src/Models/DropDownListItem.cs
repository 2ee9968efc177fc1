/*
 * A dropdown row: a value, display text, optional description and colour.
 */
namespace Quararel.Maui.Models;

public class DropDownListItem
{
	public string Value { get; set; }

	public string Text { get; set; }

	public string DescriptionText { get; set; }

	public Color Color { get; set; }
}
