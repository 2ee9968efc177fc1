namespace Quararel.Maui.Models.Enums;

/// <summary>
/// Where a PrimaryControlBase shows its HeaderText: as a label on top, inside the control
/// (inline or as placeholder), or not at all.
/// </summary>
public enum HeaderDisplay
{
	Top,
	Inline,
	Placeholder,
	None
}
