/*
 * Shows the selected item in a box with an arrow button that opens or shuts the item list, and a
 * selection change shuts it again. The control works out the values it publishes for display,
 * IsListVisible, CalculatedListHeight, ItemFontSize and PlaceholderText, each with a private
 * setter. List height is recomputed when ItemsSource or RowHeight is replaced and again at each
 * toggle, while the font size follows the device idiom. HeaderText and HeaderDisplay come from
 * PrimaryControlBase and drive the placeholder through the OnPropertyChanged override.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Quararel.Maui.Extensions;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Controls;

/// <summary>
/// Choose one item (usually a <see cref="DropDownListItem"/>: Text, DescriptionText, Color) from a
/// list that opens under the selected value. With <see cref="CanFilter"/>, a filter box fills
/// <see cref="FilterText"/> and runs <see cref="FilterCommand"/> on Return or its button; the
/// filtering itself is the command's job.
/// </summary>
public partial class DropDownList : PrimaryControlBase
{
    /// <summary>Rows shown when the list is empty or longer.</summary>
    const int DefaultItemCount = 5;

    /// <summary>
    /// The callback runs only when the collection itself is replaced, not when items are added to
    /// it; ToggleList recalculates on each toggle to cover that.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DropDownList), new List<DropDownListItem>(),
            propertyChanged: (b, o, n) => ((DropDownList)b).RecalculateListHeight());

    /// <summary>
    /// Not written by this class; when set, ToggleList centres it on opening.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(DropDownList), null);

    /// <summary>
    /// Its setter is private; ToggleList is the code here that sets it.
    /// </summary>
    public static readonly BindableProperty IsListVisibleProperty =
        BindableProperty.Create(nameof(IsListVisible), typeof(bool), typeof(DropDownList), false);

    /// <summary>
    /// Both size callbacks re-pick ItemFontSize, so changing the size for the other idiom leaves
    /// the shown size as it should be.
    /// </summary>
    public static readonly BindableProperty ItemFontSizePhoneProperty =
        BindableProperty.Create(nameof(ItemFontSizePhone), typeof(double), typeof(DropDownList), 18d,
            propertyChanged: (b, o, n) => ((DropDownList)b).SetItemFontSize());

    public static readonly BindableProperty ItemFontSizeTabletProperty =
        BindableProperty.Create(nameof(ItemFontSizeTablet), typeof(double), typeof(DropDownList), 28d,
            propertyChanged: (b, o, n) => ((DropDownList)b).SetItemFontSize());

    /// <summary>
    /// The 28 default equals the tablet default; the constructor resets it for phones.
    /// </summary>
    public static readonly BindableProperty ItemFontSizeProperty =
        BindableProperty.Create(nameof(ItemFontSize), typeof(double), typeof(DropDownList), 28d);

    public static readonly BindableProperty ItemMaxLinesProperty =
        BindableProperty.Create(nameof(ItemMaxLines), typeof(int), typeof(DropDownList), -1);

    public static readonly BindableProperty ItemLineBreakModeProperty =
        BindableProperty.Create(nameof(ItemLineBreakMode), typeof(LineBreakMode), typeof(DropDownList), LineBreakMode.WordWrap);

    public static readonly BindableProperty CanFilterProperty =
        BindableProperty.Create(nameof(CanFilter), typeof(bool), typeof(DropDownList), false);

    public static readonly BindableProperty FilterTextProperty =
        BindableProperty.Create(nameof(FilterText), typeof(string), typeof(DropDownList), string.Empty);

    public static readonly BindableProperty FilterCommandProperty =
        BindableProperty.Create(nameof(FilterCommand), typeof(ICommand), typeof(DropDownList));

    /// <summary>
    /// The default 30 times five rows gives the 150 default of CalculatedListHeight; tablets get 80
    /// in the constructor.
    /// </summary>
    public static readonly BindableProperty RowHeightProperty =
        BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(DropDownList), 30,
            propertyChanged: (b, o, n) => ((DropDownList)b).RecalculateListHeight());

    public static readonly BindableProperty CalculatedListHeightProperty =
        BindableProperty.Create(nameof(CalculatedListHeight), typeof(int), typeof(DropDownList), 150);

    public static readonly BindableProperty PlaceholderTextProperty =
        BindableProperty.Create(nameof(PlaceholderText), typeof(string), typeof(DropDownList), null);

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public bool IsListVisible
    {
        get => (bool)GetValue(IsListVisibleProperty);
        private set => SetValue(IsListVisibleProperty, value);
    }

    [TypeConverter(typeof(FontSizeConverter))]
    public double ItemFontSizePhone
    {
        get => (double)GetValue(ItemFontSizePhoneProperty);
        set => SetValue(ItemFontSizePhoneProperty, value);
    }

    [TypeConverter(typeof(FontSizeConverter))]
    public double ItemFontSizeTablet
    {
        get => (double)GetValue(ItemFontSizeTabletProperty);
        set => SetValue(ItemFontSizeTabletProperty, value);
    }

    /// <summary>The phone or the tablet size, whichever fits the device.</summary>
    public double ItemFontSize
    {
        get => (double)GetValue(ItemFontSizeProperty);
        private set => SetValue(ItemFontSizeProperty, value);
    }

    public int ItemMaxLines
    {
        get => (int)GetValue(ItemMaxLinesProperty);
        set => SetValue(ItemMaxLinesProperty, value);
    }

    public LineBreakMode ItemLineBreakMode
    {
        get => (LineBreakMode)GetValue(ItemLineBreakModeProperty);
        set => SetValue(ItemLineBreakModeProperty, value);
    }

    public bool CanFilter
    {
        get => (bool)GetValue(CanFilterProperty);
        set => SetValue(CanFilterProperty, value);
    }

    public string FilterText
    {
        get => (string)GetValue(FilterTextProperty);
        set => SetValue(FilterTextProperty, value);
    }

    public ICommand FilterCommand
    {
        get => (ICommand)GetValue(FilterCommandProperty);
        set => SetValue(FilterCommandProperty, value);
    }

    public int RowHeight
    {
        get => (int)GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    /// <summary>Height of the open list: RowHeight for each item, at most DefaultItemCount rows.</summary>
    public int CalculatedListHeight
    {
        get => (int)GetValue(CalculatedListHeightProperty);
        private set => SetValue(CalculatedListHeightProperty, value);
    }

    /// <summary>HeaderText shown inside the empty value box, unless HeaderDisplay is None.</summary>
    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        private set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>
    /// Row height checks for Tablet while font size checks for Phone, so an idiom that is neither
    /// keeps RowHeight 30 but takes ItemFontSizeTablet.
    /// </summary>
    public DropDownList()
    {
        InitializeComponent();

        // Through the change callback this also recalculates the list height.
        if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            RowHeight = 80;

        // Change callbacks do not run for default values.
        SetItemFontSize();
        // Covers the default RowHeight on phones, where the assignment above does not happen.
        RecalculateListHeight();
    }

    /// <summary>
    /// Runs for every property change, bindable ones from the base class included; both header
    /// properties are watched because the placeholder depends on each.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // E.g. HeaderText "Hazard" with HeaderDisplay None gives no placeholder; switching
        // HeaderDisplay to any other value brings "Hazard" back.
        if (propertyName == nameof(HeaderText) || propertyName == nameof(HeaderDisplay))
            PlaceholderText = HeaderDisplay == HeaderDisplay.None ? null : HeaderText;
    }

    /// <summary>
    /// Each click flips the list between open and shut.
    /// </summary>
    void DownImageButton_Clicked(object sender, EventArgs e) => ToggleList(!IsListVisible);

    /// <summary>Any selection closes the list.</summary>
    void ItemsView_SelectionChanged(object sender, SelectionChangedEventArgs e) => ToggleList(false);

    void ToggleList(bool open)
    {
        // The arrow points up while the list is open.
        DownImageButton.RotationX = open ? 180 : 0;

        // Recalculated before showing, since items added to the same collection do not trigger
        // ItemsSource's callback.
        RecalculateListHeight();
        IsListVisible = open;

        // On opening, scrolls to the selection, or to the first item when nothing is selected; an
        // empty list with no selection skips the scroll, and the pattern also skips a null first
        // item.
        if (open && (SelectedItem ?? ItemsSource?.Cast<object>().FirstOrDefault()) is object item)
            ItemsView.ScrollTo(item, position: ScrollToPosition.Center, animate: false);
    }

    /// <summary>
    /// With RowHeight 80: 3 items give 240; 12 items, or none, give 400.
    /// </summary>
    void RecalculateListHeight()
    {
        // A null ItemsSource counts as zero items.
        var itemCount = ItemsSource?.TryCount() ?? 0;
        // Counts from 1 to 4 size the list to fit; zero and anything from 5 up show
        // DefaultItemCount rows, e.g. RowHeight 30 with 2 items gives 60 and with none gives 150.
        var visibleItemCount = itemCount > 0 && itemCount < DefaultItemCount ? itemCount : DefaultItemCount;

        CalculatedListHeight = RowHeight * visibleItemCount;
    }

    /// <summary>
    /// The Phone idiom takes the phone size; every other idiom, desktop included, takes the tablet
    /// size.
    /// </summary>
    void SetItemFontSize() =>
        ItemFontSize = DeviceInfo.Idiom == DeviceIdiom.Phone ? ItemFontSizePhone : ItemFontSizeTablet;
}
