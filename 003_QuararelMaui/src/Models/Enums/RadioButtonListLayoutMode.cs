namespace Quararel.Maui.Models.Enums;

/// <summary>
/// Auto lets RadioButtonList pick rows or a column from the item count; Manual keeps ItemLayoutDirection.
/// </summary>
public enum RadioButtonListLayoutMode
{
	Auto,
	Manual
}
