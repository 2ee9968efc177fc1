/*
 * Colour a RadioButtonListItem can carry: Default, the zero value, or Black.
 */
namespace Quararel.Maui.Models.Enums;

public enum RadioButtonColor
{
	Default,
	Black
}
