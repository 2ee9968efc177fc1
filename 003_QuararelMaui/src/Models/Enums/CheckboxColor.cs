/*
 * Colour choices a CheckboxListItem can carry; Default is the zero value.
 */
namespace Quararel.Maui.Models.Enums;

public enum CheckboxColor
{
	Default,
	Primary,
	Secondary,
	Black,
	Blue,
	Gold,
	Green,
	SolidGreen,
	Orange,
	Purple,
	Red,
	EHS_Yellow,
	InteractiveWhite
}
