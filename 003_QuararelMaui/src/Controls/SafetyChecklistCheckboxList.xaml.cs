/*
 * Shows a list of checkboxes for checklist items, keeps SelectedItems in step with which boxes are
 * checked, and locks the rest once two are chosen. The checkbox event handlers share state.
 * BindingContextChanged fills CheckboxList with each checkbox as it takes an item. CheckedChanged
 * reads that list to gray out and lock unchecked boxes, or to free them all again. Label styling
 * set on the control is copied onto each checkbox as it is bound.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Quararel.Maui.Controls;

public partial class SafetyChecklistCheckboxList : PrimaryControlBase
{
	/// <summary>
	/// The default list is one instance, given to every control that never sets ItemsSource.
	/// </summary>
	public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(SafetyChecklistCheckboxList), new List<CheckboxListItem>(), BindingMode.TwoWay);
	/// <summary>
	/// Each control that never sets SelectedItems gets a list of its own.
	/// </summary>
	public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create("SelectedItems", typeof(IList<object>), typeof(SafetyChecklistCheckboxList), null, BindingMode.OneWay, defaultValueCreator: _ => new List<object>());
	/// <summary>
	/// Filled by BindingContextChanged, which fires again whenever a checkbox is given another item
	/// or removed, so each checkbox is held once and only while it shows an item.
	/// </summary>
	public static readonly BindableProperty CheckboxListProperty = BindableProperty.Create("CheckboxList", typeof(IList<ColoredCheckbox>), typeof(SafetyChecklistCheckboxList), null, BindingMode.OneWay, defaultValueCreator: _ => new List<ColoredCheckbox>());
	public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create("LabelFontSize", typeof(double), typeof(SafetyChecklistCheckboxList), Device.GetNamedSize(NamedSize.Large, typeof(Label)), BindingMode.OneWay);
	public static readonly BindableProperty LabelTextColorProperty = BindableProperty.Create("LabelTextColor", typeof(Microsoft.Maui.Graphics.Color), typeof(SafetyChecklistCheckboxList), Colors.Black, BindingMode.OneWay);
	/// <summary>
	/// -1 leaves the label's line count unlimited, which matches Label.MaxLines' own default.
	/// </summary>
	public static readonly BindableProperty LabelMaxLinesProperty = BindableProperty.Create("LabelMaxLines", typeof(int), typeof(SafetyChecklistCheckboxList), -1, BindingMode.OneWay);
	public static readonly BindableProperty LabelLineBreakModeProperty = BindableProperty.Create("LabelLineBreakMode", typeof(LineBreakMode), typeof(SafetyChecklistCheckboxList), LineBreakMode.WordWrap, BindingMode.OneWay);
	public static readonly BindableProperty ScrollToItemProperty = BindableProperty.Create("ScrollToItem", typeof(CheckboxListItem), typeof(SafetyChecklistCheckboxList), null, BindingMode.OneWay, null, ScrollToItemPropertyChanged);

	public IEnumerable ItemsSource
	{
		get
		{
			return (IEnumerable)GetValue(ItemsSourceProperty);
		}
		set
		{
			SetValue(ItemsSourceProperty, value);
		}
	}

	public IList<object> SelectedItems
	{
		get
		{
			return (IList<object>)GetValue(SelectedItemsProperty);
		}
		set
		{
			SetValue(SelectedItemsProperty, value);
		}
	}

	public IList<ColoredCheckbox> CheckboxList
	{
		get
		{
			return (IList<ColoredCheckbox>)GetValue(CheckboxListProperty);
		}
		set
		{
			SetValue(CheckboxListProperty, value);
		}
	}

	[TypeConverter(typeof(FontSizeConverter))]
	public double LabelFontSize
	{
		get
		{
			return (double)GetValue(LabelFontSizeProperty);
		}
		set
		{
			SetValue(LabelFontSizeProperty, value);
		}
	}

	public Microsoft.Maui.Graphics.Color LabelTextColor
	{
		get
		{
			return (Microsoft.Maui.Graphics.Color)GetValue(LabelTextColorProperty);
		}
		set
		{
			SetValue(LabelTextColorProperty, value);
		}
	}

	public int LabelMaxLines
	{
		get
		{
			return (int)GetValue(LabelMaxLinesProperty);
		}
		set
		{
			SetValue(LabelMaxLinesProperty, value);
		}
	}

	public LineBreakMode LabelLineBreakMode
	{
		get
		{
			return (LineBreakMode)GetValue(LabelLineBreakModeProperty);
		}
		set
		{
			SetValue(LabelLineBreakModeProperty, value);
		}
	}

	public CheckboxListItem ScrollToItem
	{
		get
		{
			return (CheckboxListItem)GetValue(ScrollToItemProperty);
		}
		set
		{
			SetValue(ScrollToItemProperty, value);
		}
	}

	/// <summary>
	/// Ignores changes to null or to a value that is not a CheckboxListItem. It is async void, so
	/// it returns to the property system before the scroll finishes.
	/// </summary>
	private static async void ScrollToItemPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		var control = bindable as SafetyChecklistCheckboxList;
		var item = newValue as CheckboxListItem;
		if (control == null || item == null)
			return;

		await control.ScrollToItemAsync(item);
	}

	public SafetyChecklistCheckboxList()
	{
		InitializeComponent();
	}

	public async Task ScrollToItemAsync(CheckboxListItem item)
	{
		if (item == null)
			return;

		var cell = ItemsStackLayout.Children.Where(x => x.Equals(item)).FirstOrDefault();
	}


	private void ColoredCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		// SelectedItems can be set to null from outside, and then checking boxes changes nothing.
		if (SelectedItems == null)
			return;

		var checkbox = (ColoredCheckbox)sender;

		var checkboxValue = checkbox.Value as string;
		// Finds the item by comparing the checkbox's Value, read as a string, with
		// CheckboxListItem.Value. A checkbox whose Value is "A" selects the first item whose Value
		// is "A", or null if none matches.
		var selectedItem = ItemsSource.OfType<CheckboxListItem>().Where(x => x.Value == checkboxValue).Cast<object>().FirstOrDefault();
		if (e.Value)
		{
			SelectedItems.Add(selectedItem);
		}
		else
		{
			// Unchecking below the limit unlocks every tracked checkbox at once. Nothing remembers
			// which ones were locked, so each one goes back to black and editable.
			if (SelectedItems.Contains(selectedItem))
			{
				SelectedItems.Remove(selectedItem);

				foreach (var checkboxItem in CheckboxList)
				{
					checkboxItem.LabelTextColor = Colors.Black;
					checkboxItem.IsReadOnly = false;
				}
			}
			// An uncheck never needs the limit test below, because it can only lower the count.
			return;
		}

		// After the second check, SelectedItems.Count is 2. Every item whose IsChecked is false
		// then has its checkbox grayed and made read-only. This relies on each item's IsChecked
		// already matching its checkbox.
		if (SelectedItems.Count >= 2)
		{
			var NotCheckedItems = ItemsSource.Cast<CheckboxListItem>().Where(x => !x.IsChecked);

			foreach (var item in NotCheckedItems)
			{
				// Checkboxes and items are paired by the string form of the checkbox Value, the
				// same key used when selecting.
				foreach (var checkboxItem in CheckboxList.Where(y => y.Value.ToString() == item.Value))
				{
					checkboxItem.LabelTextColor = Colors.Gray;
					checkboxItem.IsReadOnly = true;
				}
			}
		}
	}

	private void ColoredCheckbox_BindingContextChanged(object sender, EventArgs e)
	{
		var checkbox = sender as ColoredCheckbox;
		// Styling is copied from the control each time a checkbox gets a new binding context.
		checkbox.LabelFontSize = LabelFontSize;
		checkbox.LabelTextColor = LabelTextColor;
		checkbox.LabelMaxLines = LabelMaxLines;
		checkbox.LabelLineBreakMode = LabelLineBreakMode;

		// Removing first keeps a reused checkbox from being listed twice. A checkbox whose context
		// is now null stays out of the list.
		CheckboxList.Remove(checkbox);
		if (checkbox.BindingContext != null)
			CheckboxList.Add(checkbox);
	}
}
