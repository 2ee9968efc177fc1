using System.Collections;
using System.Collections.Generic;
using Quararel.Xamarin.Models;
using Quararel.Xamarin.Templates;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Quararel.Xamarin.Controls
{
    /// <summary>
    /// A generic drop-down list control.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropDownList : PrimaryControlBase
    {
        /// <summary>
        /// Backing field for <see cref="IsListVisible" />
        /// </summary>
        public static readonly BindableProperty IsListVisibleProperty = BindableProperty.Create(
            nameof(IsListVisible),
            typeof(bool),
            typeof(DropDownList),
            default(bool),
            BindingMode.OneWay);

        /// <summary>
        /// Backing field for <see cref="ItemsSource" />
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(DropDownList),
            new List<DropDownListItem>(),
            BindingMode.OneWay);

        /// <summary>
        /// Backing field for <see cref="SelectedItem" />
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(
                nameof(SelectedItem),
                typeof(object),
                typeof(DropDownList),
                default(object),
                BindingMode.OneWay,
                null,
                SelectedItemPropertyChanged);

        /// <summary>
        /// Backing field for <see cref="ListHasUnevenRows" />
        /// </summary>
        public static readonly BindableProperty ListHasUnevenRowsProperty = BindableProperty.Create(
            nameof(ListHasUnevenRows),
            typeof(bool),
            typeof(DropDownList),
            false,
            BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="ItemFontSizePhone" />
        /// </summary>
        public static readonly BindableProperty ItemFontSizePhoneProperty =
            BindableProperty.Create(
                nameof(ItemFontSizePhone),
                typeof(double),
                typeof(DropDownList),
                18d,
                BindingMode.TwoWay,
                null,
                ItemFontSizePhonePropertyChanged);

        /// <summary>
        /// Backing field for <see cref="ItemFontSizeTablet" />
        /// </summary>
        public static readonly BindableProperty ItemFontSizeTabletProperty =
            BindableProperty.Create(
                nameof(ItemFontSizeTablet),
                typeof(double),
                typeof(DropDownList),
                28d,
                BindingMode.TwoWay,
                null,
                ItemFontSizeTabletPropertyChanged);

        /// <summary>
        /// Backing field for <see cref="ItemFontSize" />
        /// </summary>
        public static readonly BindableProperty ItemFontSizeProperty = BindableProperty.Create(
            nameof(ItemFontSize),
            typeof(double),
            typeof(DropDownList),
            28d,
            BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="ItemMaxLines" />
        /// </summary>
        public static readonly BindableProperty ItemMaxLinesProperty = BindableProperty.Create(
            nameof(ItemMaxLines),
            typeof(int),
            typeof(DropDownList),
            -1,
            BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="ItemLineBreakMode" />
        /// </summary>
        public static readonly BindableProperty ItemLineBreakModeProperty = BindableProperty.Create(
            nameof(ItemLineBreakMode),
            typeof(LineBreakMode),
            typeof(DropDownList),
            LineBreakMode.WordWrap,
            BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="CanFilter" />
        /// </summary>
        public static readonly BindableProperty CanFilterProperty = BindableProperty.Create(
            nameof(CanFilter),
            typeof(bool),
            typeof(DropDownList),
            false);

        /// <summary>
        /// Backing field for <see cref="FilterText" />
        /// </summary>
        public static readonly BindableProperty FilterTextProperty = BindableProperty.Create(
            nameof(FilterText),
            typeof(string),
            typeof(DropDownList),
            string.Empty,
            BindingMode.OneWay);

        /// <summary>
        /// Backing field for <see cref="FilterCommand" />
        /// </summary>
        public static readonly BindableProperty FilterCommandProperty = BindableProperty.Create(
            nameof(FilterCommand),
            typeof(Command),
            typeof(DropDownList));

        /// <summary>
        /// Backing field for <see cref="RowHeight" />
        /// </summary>
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(
            nameof(RowHeight),
            typeof(int),
            typeof(DropDownList),
            30,
            BindingMode.TwoWay,
            null,
            RowHeightPropertyChanged);

        /// <summary>
        /// Backing field for <see cref="VisibleItemCount" />
        /// </summary>
        public static readonly BindableProperty VisibleItemCountProperty = BindableProperty.Create(
            nameof(VisibleItemCount),
            typeof(ItemCount),
            typeof(DropDownList),
            ItemCount.Auto,
            BindingMode.TwoWay,
            propertyChanged: VisibleItemCountPropertyChanged);

        /// <summary>
        /// Backing field for <see cref="CalculatedListHeight" />
        /// </summary>
        public static readonly BindableProperty CalculatedListHeightProperty = BindableProperty.Create(
            nameof(CalculatedListHeight),
            typeof(int),
            typeof(DropDownList),
            150,
            BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="DisabledMessage" />
        /// </summary>
        public static readonly BindableProperty DisabledMessageProperty = BindableProperty.Create(
            nameof(DisabledMessage),
            typeof(string),
            typeof(DropDownList),
            defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Backing field for <see cref="ShowDisabledMessage" />
        /// </summary>
        public static readonly BindableProperty ShowDisabledMessageProperty = BindableProperty.Create(
            nameof(ShowDisabledMessage),
            typeof(bool),
            typeof(DropDownList),
            defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Creates the template used for each item of the drop-down list.
        /// </summary>
        private DataTemplate CreateItemTemplate()
        {
            // The factory runs once for each row the list creates, so every row gets its own cell
            // and label. The closure captures this control, which is why the row bindings below
            // can point back at its properties.
            return new DataTemplate(() =>
            {
                var cell = new ExtendedViewCell();
                cell.SetValue(ExtendedViewCell.SelectedBackgroundColorProperty, Color.FromHex("#F17A00"));

                var label = new Label();
                // These two bindings use the row's binding context, which is the item from
                // ItemsSource. Items therefore need Text and Color properties. A missing property
                // does not throw; the label just keeps its default value.
                label.SetBinding(Label.TextProperty, "Text");
                label.SetBinding(VisualElement.BackgroundColorProperty, "Color");

                object style;
                // Resources on this control are checked first so that a page can override the
                // style for one list. Only if the key is not found there is the application-wide
                // dictionary consulted.
                if (!Resources.TryGetValue("DropDownListViewItemLabelStyle", out style))
                {
                    // Application.Current can be null, for example when the control is built
                    // without a running application. The null-conditional skips the lookup, and
                    // style stays null.
                    Application.Current?.Resources.TryGetValue("DropDownListViewItemLabelStyle", out style);
                }

                // If neither dictionary has the key, or the value is not a Style, this assigns
                // null and the label keeps its default look.
                label.Style = style as Style;
                // These bindings use this control as their source, so changing ItemFontSize,
                // ItemMaxLines or ItemLineBreakMode updates rows that already exist without
                // rebuilding the template. A binding takes precedence over a style setter for the
                // same property, so these values win over anything set in the style.
                label.SetBinding(Label.FontSizeProperty, new Binding(nameof(ItemFontSize), source: this));
                // The control's default of -1 matches the Label default, which puts no limit on
                // the number of lines.
                label.SetBinding(Label.MaxLinesProperty, new Binding(nameof(ItemMaxLines), source: this));
                label.SetBinding(Label.LineBreakModeProperty, new Binding(nameof(ItemLineBreakMode), source: this));

                // The label is the whole row view, so the row's height and wrapping come from the
                // label together with the list's row settings.
                cell.View = label;
                return cell;
            });
        }
    }
}
