// Stand-in for CommunityToolkit.Maui.Views.Expander (package CommunityToolkit.Maui, not served here):
// a header that shows or hides the content below it on a tap, with IsExpanded bindable.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui.Views;

/// <summary>
/// The toolkit's Expander is a ContentView with a Direction setting, Command and an ExpandedChanged
/// event; this stub has none of these and always places the header above the content.
/// </summary>
[ContentProperty(nameof(Content))]
public class Expander : VerticalStackLayout
{
	readonly ContentView _Header = new();
	readonly ContentView _Content = new() { IsVisible = false };

	public Expander()
	{
		var tap = new TapGestureRecognizer();
		tap.Tapped += (s, e) => IsExpanded = !IsExpanded;
		_Header.GestureRecognizers.Add(tap);
		Add(_Header);
		Add(_Content);
	}

	public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), null,
		propertyChanged: (b, o, n) => ((Expander)b)._Header.Content = (View)n);

	public View Header
	{
		get => (View)GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}

	public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander), null,
		propertyChanged: (b, o, n) => ((Expander)b)._Content.Content = (View)n);

	public View Content
	{
		get => (View)GetValue(ContentProperty);
		set => SetValue(ContentProperty, value);
	}

	public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
		propertyChanged: (b, o, n) => ((Expander)b)._Content.IsVisible = (bool)n);

	public bool IsExpanded
	{
		get => (bool)GetValue(IsExpandedProperty);
		set => SetValue(IsExpandedProperty, value);
	}
}
