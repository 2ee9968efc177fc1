using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Controls;

/// <summary>
/// Base and XAML root of the header-carrying controls: the XAML gives it one content view, and binds
/// its header label to HeaderText and IsHeaderVisible.
/// </summary>
public class PrimaryControlBase : ContentView
{
	public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PrimaryControlBase), null, propertyChanged: HeaderPropertyChanged);

	public string HeaderText
	{
		get => (string)GetValue(HeaderTextProperty);
		set => SetValue(HeaderTextProperty, value);
	}

	public static readonly BindableProperty HeaderDisplayProperty = BindableProperty.Create(nameof(HeaderDisplay), typeof(HeaderDisplay), typeof(PrimaryControlBase), HeaderDisplay.Top, propertyChanged: HeaderPropertyChanged);

	public HeaderDisplay HeaderDisplay
	{
		get => (HeaderDisplay)GetValue(HeaderDisplayProperty);
		set => SetValue(HeaderDisplayProperty, value);
	}

	static readonly BindablePropertyKey IsHeaderVisiblePropertyKey = BindableProperty.CreateReadOnly(nameof(IsHeaderVisible), typeof(bool), typeof(PrimaryControlBase), false);

	public static readonly BindableProperty IsHeaderVisibleProperty = IsHeaderVisiblePropertyKey.BindableProperty;

	/// <summary>
	/// The header label shows only for HeaderDisplay.Top with some HeaderText.
	/// </summary>
	public bool IsHeaderVisible => (bool)GetValue(IsHeaderVisibleProperty);

	static void HeaderPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		var control = (PrimaryControlBase)bindable;
		control.SetValue(IsHeaderVisiblePropertyKey, control.HeaderDisplay == HeaderDisplay.Top && !string.IsNullOrWhiteSpace(control.HeaderText));
	}

	public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(PrimaryControlBase), Colors.Gray);

	public Color PlaceholderColor
	{
		get => (Color)GetValue(PlaceholderColorProperty);
		set => SetValue(PlaceholderColorProperty, value);
	}
}
