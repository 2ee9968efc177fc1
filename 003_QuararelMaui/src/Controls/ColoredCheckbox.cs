/*
 * Builds a check box and a wrapping label side by side in a two-column grid, and exposes their
 * settings as bindable properties. Each property's change callback copies the new value onto the
 * inner CheckBox or Label, so the field initialisers and the constructor seed those controls to
 * match the defaults, for which no callback runs. IsChecked is the one source of truth: the inner
 * box, the label tap and outside bindings all write it, and its callback syncs the box and raises
 * the event.
 */
using System.ComponentModel;
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Controls;

/// <summary>
/// A check box with its label beside it; a tap on the label toggles it too, unless IsReadOnly.
/// CheckedChanged is raised for every change of IsChecked, from a tap or from a binding.
/// </summary>
public class ColoredCheckbox : ContentView
{
	/// <summary>
	/// Inner box; IsChecked, IsReadOnly and CheckedColor are mirrored onto it by their callbacks.
	/// </summary>
	readonly CheckBox _Box = new() { VerticalOptions = LayoutOptions.Center };
	/// <summary>
	/// Font size, colour and line-break mode here repeat the defaults of the matching Label
	/// properties below, because those callbacks only run on a change.
	/// </summary>
	readonly Label _Label = new() { VerticalOptions = LayoutOptions.Center, FontSize = 14, TextColor = Colors.Black, LineBreakMode = LineBreakMode.WordWrap };

	public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

	public ColoredCheckbox()
	{
		// Seeds the box with the colour for CheckboxColor.Default (the fallback arm of ToColor),
		// since CheckedColorProperty's callback never runs for its default.
		_Box.Color = ToColor(CheckedColor);
		// A tap on the box goes through IsChecked; the callback then sets the box to the value it
		// already has, which raises nothing more, so the round trip ends there.
		_Box.CheckedChanged += (s, e) => IsChecked = e.Value;
		var tap = new TapGestureRecognizer();
		// Label taps flip IsChecked directly and reach the box through its callback; the read-only
		// check is needed here because disabling the box does not stop the label's gesture.
		tap.Tapped += (s, e) => { if (!IsReadOnly) IsChecked = !IsChecked; };
		_Label.GestureRecognizers.Add(tap);
		var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
		grid.Add(_Box, 0);
		grid.Add(_Label, 1);
		Content = grid;
	}

	public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(ColoredCheckbox), null);

	public object Value
	{
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	/// <summary>
	/// Two-way by default, so a plain binding writes taps back to its source.
	/// </summary>
	public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ColoredCheckbox), false, BindingMode.TwoWay,
		propertyChanged: (b, o, n) =>
		{
			var self = (ColoredCheckbox)b;
			// BindableObject skips this callback when the value is unchanged, so CheckedChanged
			// only reports real changes, whether from the box, the label or a binding.
			self._Box.IsChecked = (bool)n;
			self.CheckedChanged?.Invoke(self, new CheckedChangedEventArgs((bool)n));
		});

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}

	/// <summary>
	/// Read-only disables the inner box so it ignores taps; IsChecked can still be set from code or
	/// a binding.
	/// </summary>
	public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(ColoredCheckbox), false,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Box.IsEnabled = !(bool)n);

	public bool IsReadOnly
	{
		get => (bool)GetValue(IsReadOnlyProperty);
		set => SetValue(IsReadOnlyProperty, value);
	}

	public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(CheckboxColor), typeof(ColoredCheckbox), CheckboxColor.Default,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Box.Color = ToColor((CheckboxColor)n));

	public CheckboxColor CheckedColor
	{
		get => (CheckboxColor)GetValue(CheckedColorProperty);
		set => SetValue(CheckedColorProperty, value);
	}

	public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(ColoredCheckbox), null,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Label.Text = (string)n);

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}

	public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(nameof(LabelFontSize), typeof(double), typeof(ColoredCheckbox), 14d,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Label.FontSize = (double)n);

	/// <summary>
	/// Lets XAML give LabelFontSize as a named size as well as a number.
	/// </summary>
	[TypeConverter(typeof(FontSizeConverter))]
	public double LabelFontSize
	{
		get => (double)GetValue(LabelFontSizeProperty);
		set => SetValue(LabelFontSizeProperty, value);
	}

	public static readonly BindableProperty LabelTextColorProperty = BindableProperty.Create(nameof(LabelTextColor), typeof(Color), typeof(ColoredCheckbox), Colors.Black,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Label.TextColor = (Color)n);

	public Color LabelTextColor
	{
		get => (Color)GetValue(LabelTextColorProperty);
		set => SetValue(LabelTextColorProperty, value);
	}

	public static readonly BindableProperty LabelMaxLinesProperty = BindableProperty.Create(nameof(LabelMaxLines), typeof(int), typeof(ColoredCheckbox), -1,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Label.MaxLines = (int)n);

	public int LabelMaxLines
	{
		get => (int)GetValue(LabelMaxLinesProperty);
		set => SetValue(LabelMaxLinesProperty, value);
	}

	public static readonly BindableProperty LabelLineBreakModeProperty = BindableProperty.Create(nameof(LabelLineBreakMode), typeof(LineBreakMode), typeof(ColoredCheckbox), LineBreakMode.WordWrap,
		propertyChanged: (b, o, n) => ((ColoredCheckbox)b)._Label.LineBreakMode = (LineBreakMode)n);

	public LineBreakMode LabelLineBreakMode
	{
		get => (LineBreakMode)GetValue(LabelLineBreakModeProperty);
		set => SetValue(LabelLineBreakModeProperty, value);
	}

	/// <summary>
	/// Maps each CheckboxColor to a MAUI colour; Default and any value not listed fall through to
	/// the last, hex-given colour.
	/// </summary>
	static Color ToColor(CheckboxColor color) => color switch
	{
		CheckboxColor.Secondary => Color.FromArgb("#4C84FC"),
		CheckboxColor.Black => Colors.Black,
		CheckboxColor.Blue => Colors.Blue,
		CheckboxColor.Gold => Colors.Gold,
		CheckboxColor.Green => Colors.Green,
		CheckboxColor.SolidGreen => Colors.DarkGreen,
		CheckboxColor.Orange => Colors.Orange,
		CheckboxColor.Purple => Colors.Purple,
		CheckboxColor.Red => Colors.Red,
		CheckboxColor.EHS_Yellow => Color.FromArgb("#FFC20E"),
		CheckboxColor.InteractiveWhite => Colors.White,
		_ => Color.FromArgb("#0A9C4A")
	};
}
