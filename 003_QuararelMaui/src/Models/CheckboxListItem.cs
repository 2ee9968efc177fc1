using CommunityToolkit.Mvvm.ComponentModel;
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Models;

/// <summary>
/// One box of a CheckboxList; IsChecked notifies so the box and the item stay in step both ways.
/// </summary>
public partial class CheckboxListItem : ObservableObject
{
	public string Value { get; set; }

	public string Label { get; set; }

	public CheckboxColor Color { get; set; }

	[ObservableProperty]
	private bool _IsChecked;
}
