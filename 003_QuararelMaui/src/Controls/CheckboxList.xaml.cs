/*
 * A MAUI control that lists CheckboxListItem entries from ItemsSource and keeps SelectedItems in
 * step with which ColoredCheckbox instances are checked. When a checkbox toggles, its string Value
 * is matched against the items' Value, and the matching item is added to or removed from the
 * SelectedItems list in place. Label appearance settings live on the control and are copied onto
 * each checkbox when that checkbox's binding context changes. Assigning ScrollToItem forwards the
 * new item to ScrollToItemAsync.
 */
using Microsoft.Maui.Controls;
using Quararel.Maui.Models;
using System.Collections;
using System.ComponentModel;

namespace Quararel.Maui.Controls;

public partial class CheckboxList : PrimaryControlBase
{
    public CheckboxList()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Entries are read as CheckboxListItem through OfType, so any entry of another type is never
    /// matched by the checked-state handler.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(CheckboxList),
            defaultValue: new List<CheckboxListItem>(),
            defaultBindingMode: BindingMode.TwoWay);

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Each CheckboxList that never sets SelectedItems gets a list of its own.
    /// </summary>
    public static readonly BindableProperty SelectedItemsProperty =
        BindableProperty.Create(
            nameof(SelectedItems),
            typeof(IList<object>),
            typeof(CheckboxList),
            defaultBindingMode: BindingMode.OneWay,
            defaultValueCreator: _ => new List<object>());

    public IList<object> SelectedItems
    {
        get => (IList<object>)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public static readonly BindableProperty LabelFontSizeProperty =
        BindableProperty.Create(
            nameof(LabelFontSize),
            typeof(double),
            typeof(CheckboxList),
            defaultValue: Device.GetNamedSize(NamedSize.Large, typeof(Microsoft.Maui.Controls.Label)),
            defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// The converter lets markup give either a number or a named size string for this double.
    /// </summary>
    [TypeConverter(typeof(FontSizeConverter))]
    public double LabelFontSize
    {
        get => (double)GetValue(LabelFontSizeProperty);
        set => SetValue(LabelFontSizeProperty, value);
    }

    public static readonly BindableProperty LabelTextColorProperty =
        BindableProperty.Create(
            nameof(LabelTextColor),
            typeof(Microsoft.Maui.Graphics.Color),
            typeof(CheckboxList),
            defaultValue: Colors.Black,
            defaultBindingMode: BindingMode.OneWay);

    public Microsoft.Maui.Graphics.Color LabelTextColor
    {
        get => (Microsoft.Maui.Graphics.Color)GetValue(LabelTextColorProperty);
        set => SetValue(LabelTextColorProperty, value);
    }

    /// <summary>
    /// In MAUI a Label MaxLines of -1 means no line limit, so labels are unlimited unless this is
    /// set.
    /// </summary>
    public static readonly BindableProperty LabelMaxLinesProperty =
        BindableProperty.Create(
            nameof(LabelMaxLines),
            typeof(int),
            typeof(CheckboxList),
            defaultValue: -1,
            defaultBindingMode: BindingMode.OneWay);

    public int LabelMaxLines
    {
        get => (int)GetValue(LabelMaxLinesProperty);
        set => SetValue(LabelMaxLinesProperty, value);
    }

    public static readonly BindableProperty LabelLineBreakModeProperty =
        BindableProperty.Create(
            nameof(LabelLineBreakMode),
            typeof(LineBreakMode),
            typeof(CheckboxList),
            defaultValue: LineBreakMode.WordWrap,
            defaultBindingMode: BindingMode.OneWay);

    public LineBreakMode LabelLineBreakMode
    {
        get => (LineBreakMode)GetValue(LabelLineBreakModeProperty);
        set => SetValue(LabelLineBreakModeProperty, value);
    }

    public static readonly BindableProperty ScrollToItemProperty =
        BindableProperty.Create(
            nameof(ScrollToItem),
            typeof(CheckboxListItem),
            typeof(CheckboxList),
            defaultValue: null,
            propertyChanged: ScrollToItemPropertyChanged,
            defaultBindingMode: BindingMode.OneWay);


    /// <summary>
    /// Property-changed callbacks must return void, so this is async void. Nulls and values that
    /// are not CheckboxListItem are ignored. Because the callback runs only when the value changes,
    /// assigning the same item twice triggers one call.
    /// </summary>
    private static async void ScrollToItemPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var ctrl = bindable as CheckboxList;
        var item = newValue as CheckboxListItem;

        if (ctrl is null || item is null)
        {
            return;
        }

        await ctrl.ScrollToItemAsync(item);
    }

    public CheckboxListItem ScrollToItem
    {
        get => (CheckboxListItem)GetValue(ScrollToItemProperty);
        set => SetValue(ScrollToItemProperty, value);
    }

    public async Task ScrollToItemAsync(CheckboxListItem item)
    {
        if (item is null)
        {
            return;
        }

        var scrollToElement = ItemsStackLayout.Children
            .Where(x => x.Equals(item))
            .FirstOrDefault();
    }

    /// <summary>
    /// The list is edited in place and is never replaced, so a caller who supplied SelectedItems
    /// sees the changes in its own list.
    /// </summary>
    private void ColoredCheckbox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (this.SelectedItems is null)
        {
            return;
        }

        var checkbox = (ColoredCheckbox)sender;
        var checkboxValue = checkbox.Value as string;

        // Matching uses string equality on Value. For example, a checkbox with Value "b" selects
        // the first item whose Value is "b". If nothing matches, item is null.
        var item = ItemsSource.OfType<CheckboxListItem>()
            .Where(x => x.Value == checkboxValue)
            .Cast<object>()
            .FirstOrDefault();

        // On uncheck, the item is removed only when it is present. Remove deletes one occurrence.
        if (!e.Value)
        {
            if (this.SelectedItems.Contains(item))
            {
                this.SelectedItems.Remove(item);
            }
            return;
        }

        // On check, the item is appended without testing whether it is already in the list.
        this.SelectedItems.Add(item);
    }

    /// <summary>
    /// Values are copied once per binding-context change. Later changes to the control's Label
    /// properties reach a checkbox only when its binding context changes again.
    /// </summary>
    private void ColoredCheckbox_BindingContextChanged(object sender, EventArgs e)
    {
        (sender as ColoredCheckbox).LabelFontSize = this.LabelFontSize;
        (sender as ColoredCheckbox).LabelTextColor = this.LabelTextColor;
        (sender as ColoredCheckbox).LabelMaxLines = this.LabelMaxLines;
        (sender as ColoredCheckbox).LabelLineBreakMode = this.LabelLineBreakMode;
    }
}
