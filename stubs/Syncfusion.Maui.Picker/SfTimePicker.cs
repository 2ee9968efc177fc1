// Stand-in for Syncfusion.Maui.Picker.SfTimePicker (package Syncfusion.Maui.Picker, not served here):
// MAUI's TimePicker with the Width and Height that DefaultStyles.xaml sets.
namespace Syncfusion.Maui.Picker;

public class SfTimePicker : TimePicker
{
	public static new readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(double), typeof(SfTimePicker), -1d,
		propertyChanged: (b, o, n) => ((VisualElement)b).WidthRequest = (double)n);

	public new double Width
	{
		get => (double)GetValue(WidthProperty);
		set => SetValue(WidthProperty, value);
	}

	public static new readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(double), typeof(SfTimePicker), -1d,
		propertyChanged: (b, o, n) => ((VisualElement)b).HeightRequest = (double)n);

	public new double Height
	{
		get => (double)GetValue(HeightProperty);
		set => SetValue(HeightProperty, value);
	}
}
