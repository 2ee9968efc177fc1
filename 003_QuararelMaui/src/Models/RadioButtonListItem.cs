using CommunityToolkit.Mvvm.ComponentModel;
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Models;

/// <summary>
/// One choice of a RadioButtonList; the list sets IsChecked on every item when its SelectedItem changes.
/// </summary>
public partial class RadioButtonListItem : ObservableObject
{
	public string Value { get; set; }

	public string Label { get; set; }

	public RadioButtonColor Color { get; set; }

	[ObservableProperty]
	private bool _IsChecked;
}
