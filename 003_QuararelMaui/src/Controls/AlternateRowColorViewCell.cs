/*
 * List cell that colours itself by the parity of its row when it appears. In a grouped ListView it
 * counts the row within its group, so each group starts with EvenColor.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Quararel.Maui.Controls;

public class AlternateRowColorViewCell : ViewCell
{
	public static BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(AlternateRowColorViewCell), Colors.Transparent, BindingMode.TwoWay);

	public new Color BackgroundColor
	{
		get => (Color)GetValue(BackgroundColorProperty);
		set => SetValue(BackgroundColorProperty, value);
	}

	public Color EvenColor { get; set; }

	public Color UnevenColor { get; set; }

	protected override void OnAppearing()
	{
		base.OnAppearing();

		if (Parent is not ListView parentListView)
		{
			return;
		}

		// Stays -1 if the cell is not among the templated items, and then the colour is left
		// unchanged.
		int index = parentListView.TemplatedItems.IndexOf(this);

		if(parentListView.IsGroupingEnabled)
		{
			index = parentListView.TemplatedItems.GetGroupAndIndexOfItem(BindingContext).Item2;
		}

		if (index > -1)
		{
			// Index 0 gives EvenColor and index 3 gives UnevenColor.
			BackgroundColor = index % 2 == 0 ? EvenColor : UnevenColor;
		}
	}
}
