/*
 * Wraps one MAUI RadioButton in a ContentView and exposes its checked state, border colour and
 * label as bindable properties whose change callbacks write onto the inner button. IsChecked syncs
 * both ways: a tap sets IsChecked, whose callback sets the inner button and raises CheckedChanged,
 * and the unchanged value stops the round trip.
 */
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Controls;

/// <summary>
/// A radio button with its label, ringed in the CheckedColor. It stands alone: RadioButtonList
/// unchecks the others through its items. CheckedChanged is raised for every change of IsChecked.
/// </summary>
public class ColoredRadioButton : ContentView
{
	readonly RadioButton _Radio = new() { VerticalOptions = LayoutOptions.Center, TextColor = Colors.Black };

	public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

	public ColoredRadioButton()
	{
		// Seeds the border with the Default colour, as the CheckedColor callback does not run for
		// its default.
		_Radio.BorderColor = ToColor(CheckedColor);
		_Radio.CheckedChanged += (s, e) => IsChecked = e.Value;
		Content = _Radio;
	}

	public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(object), typeof(ColoredRadioButton), null);

	public object Value
	{
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	/// <summary>
	/// Two-way by default, so taps flow back to a bound source.
	/// </summary>
	public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ColoredRadioButton), false, BindingMode.TwoWay,
		propertyChanged: (b, o, n) =>
		{
			var self = (ColoredRadioButton)b;
			self._Radio.IsChecked = (bool)n;
			self.CheckedChanged?.Invoke(self, new CheckedChangedEventArgs((bool)n));
		});

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}

	public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(RadioButtonColor), typeof(ColoredRadioButton), RadioButtonColor.Default,
		propertyChanged: (b, o, n) => ((ColoredRadioButton)b)._Radio.BorderColor = ToColor((RadioButtonColor)n));

	public RadioButtonColor CheckedColor
	{
		get => (RadioButtonColor)GetValue(CheckedColorProperty);
		set => SetValue(CheckedColorProperty, value);
	}

	/// <summary>
	/// The label text becomes the inner button's Content.
	/// </summary>
	public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(ColoredRadioButton), null,
		propertyChanged: (b, o, n) => ((ColoredRadioButton)b)._Radio.Content = n);

	public string Label
	{
		get => (string)GetValue(LabelProperty);
		set => SetValue(LabelProperty, value);
	}

	/// <summary>
	/// Only Black differs; Default and every other value get the hex-given fallback colour.
	/// </summary>
	static Color ToColor(RadioButtonColor color) => color == RadioButtonColor.Black ? Colors.Black : Color.FromArgb("#0A9C4A");
}
