// Stand-in for Syncfusion.Maui.TabView (package Syncfusion.Maui.TabView, not served here): a tab view
// holding SfTabItem children, a tab bar of their headers and images, the selected item's content shown,
// SelectionChanged raised when the user picks another tab.
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Syncfusion.Maui.TabView;

public enum TabBarPlacement
{
	Top,
	Bottom
}

public class TabSelectionChangedEventArgs : EventArgs
{
	public int NewIndex { get; init; }

	public int OldIndex { get; init; }
}

[ContentProperty(nameof(Items))]
public class SfTabView : ContentView
{
	readonly Grid _Pages = new();
	readonly FlexLayout _TabBar = new() { JustifyContent = Microsoft.Maui.Layouts.FlexJustify.SpaceEvenly };
	readonly Grid _Root = new() { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
	int _SelectedIndex = -1;

	public event EventHandler<TabSelectionChangedEventArgs> SelectionChanged;

	public ObservableCollection<SfTabItem> Items { get; } = new();

	public SfTabView()
	{
		_Root.Add(_Pages, 0, 0);
		_Root.Add(_TabBar, 0, 1);
		Content = _Root;
		Items.CollectionChanged += Items_CollectionChanged;
	}

	public static readonly BindableProperty TabBarPlacementProperty = BindableProperty.Create(nameof(TabBarPlacement), typeof(TabBarPlacement), typeof(SfTabView), TabBarPlacement.Top,
		propertyChanged: (b, o, n) => ((SfTabView)b).PlaceTabBar());

	public TabBarPlacement TabBarPlacement
	{
		get => (TabBarPlacement)GetValue(TabBarPlacementProperty);
		set => SetValue(TabBarPlacementProperty, value);
	}

	public static readonly BindableProperty TabBarHeightProperty = BindableProperty.Create(nameof(TabBarHeight), typeof(double), typeof(SfTabView), 48d,
		propertyChanged: (b, o, n) => ((SfTabView)b)._TabBar.HeightRequest = (double)n);

	public double TabBarHeight
	{
		get => (double)GetValue(TabBarHeightProperty);
		set => SetValue(TabBarHeightProperty, value);
	}

	public static readonly BindableProperty IndicatorBackgroundProperty = BindableProperty.Create(nameof(IndicatorBackground), typeof(Brush), typeof(SfTabView), Brush.Black);

	public Brush IndicatorBackground
	{
		get => (Brush)GetValue(IndicatorBackgroundProperty);
		set => SetValue(IndicatorBackgroundProperty, value);
	}

	/// <summary>
	/// A plain property here, so it cannot be bound or styled, whereas Syncfusion's SfTabView
	/// exposes SelectedIndex as a bindable property.
	/// </summary>
	public int SelectedIndex
	{
		get => _SelectedIndex;
		set => Select(value);
	}

	void PlaceTabBar()
	{
		var top = TabBarPlacement == TabBarPlacement.Top;
		_Root.RowDefinitions[0].Height = top ? GridLength.Auto : GridLength.Star;
		_Root.RowDefinitions[1].Height = top ? GridLength.Star : GridLength.Auto;
		Grid.SetRow(_TabBar, top ? 0 : 1);
		Grid.SetRow(_Pages, top ? 1 : 0);
	}

	/// <summary>
	/// Only added items are taken up here: removing or replacing an item leaves its page and its
	/// tab in place, whereas Syncfusion's tab view drops the tab of a removed item.
	/// </summary>
	void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (SfTabItem item in e.NewItems ?? Array.Empty<SfTabItem>())
		{
			var page = new ContentView { Content = item, IsVisible = false };
			_Pages.Add(page);

			var header = new Button { BackgroundColor = Colors.Transparent, BindingContext = item };
			header.SetBinding(Button.TextProperty, nameof(SfTabItem.Header));
			header.SetBinding(Button.TextColorProperty, nameof(SfTabItem.TextColor));
			header.SetBinding(Button.ImageSourceProperty, nameof(SfTabItem.ImageSource));
			header.Clicked += (s, a) => Select(Items.IndexOf(item));
			var indicator = new BoxView { HeightRequest = 3, IsVisible = false };
			indicator.SetBinding(BackgroundProperty, new Binding(nameof(IndicatorBackground), source: this));
			var tab = new VerticalStackLayout { Children = { header, indicator }, BindingContext = item };
			tab.SetBinding(IsVisibleProperty, nameof(IsVisible));
			_TabBar.Add(tab);
		}

		if (_SelectedIndex < 0 && Items.Count > 0)
		{
			_SelectedIndex = 0;
			Show();
		}
	}

	void Select(int index)
	{
		if (index == _SelectedIndex || index < 0 || index >= Items.Count)
		{
			return;
		}

		var old = _SelectedIndex;
		_SelectedIndex = index;
		Show();
		SelectionChanged?.Invoke(this, new TabSelectionChangedEventArgs { NewIndex = index, OldIndex = old });
	}

	void Show()
	{
		for (var i = 0; i < Items.Count; i++)
		{
			var selected = i == _SelectedIndex;
			Items[i].IsSelected = selected;
			((View)_Pages.Children[i]).IsVisible = selected;
			((View)((Layout)_TabBar.Children[i]).Children[1]).IsVisible = selected;
		}
	}
}

/// <summary>
/// One tab: its header text and colour, its image, and the view it shows when selected.
/// </summary>
public class SfTabItem : ContentView
{
	public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(string), typeof(SfTabItem), null);

	public string Header
	{
		get => (string)GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}

	public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfTabItem), Colors.Black);

	public Color TextColor
	{
		get => (Color)GetValue(TextColorProperty);
		set => SetValue(TextColorProperty, value);
	}

	public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(SfTabItem), null);

	public ImageSource ImageSource
	{
		get => (ImageSource)GetValue(ImageSourceProperty);
		set => SetValue(ImageSourceProperty, value);
	}

	public bool IsSelected { get; internal set; }
}
