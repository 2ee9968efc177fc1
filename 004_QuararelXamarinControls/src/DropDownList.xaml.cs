/*
 * Implements a drop-down list control whose visual tree is built in code by InitializeComponent: a
 * header with an optional filter entry and button, a frame showing the selected item's text and
 * colour, and a list view in a frame whose visibility follows IsListVisible. Most state lives in
 * bindable properties that the child views bind to with the control as source, so setting
 * SelectedItem, ItemsSource, RowHeight or VisibleItemCount flows straight into the list view.
 * Clicking the arrow button runs ToggleList, which recalculates the list height and scrolls the
 * selection into view. Choosing a row closes the list and raises ItemSelected. Rows come from a
 * template selector holding single-line and two-line templates, whose loaders resolve label styles
 * from the control's resource dictionaries.
 */
using Quararel.Xamarin.Converters;
using Quararel.Xamarin.Events;
using Quararel.Xamarin.Extensions;
using Quararel.Xamarin.Models;
using Quararel.Xamarin.Services;
using Quararel.Xamarin.Templates;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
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
        /// Row count used in automatic mode: it caps the list at five rows and is also used when
        /// ItemsSource reports no items or no count.
        /// </summary>
        const int DefaultItemCount = 5;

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

        #region bindable properties

        /// <summary>
        /// Bound to the IsVisible of the frame that wraps the list view, so setting it shows or
        /// hides the drop-down part. ToggleList sets it last.
        /// </summary>
        public bool IsListVisible
        {
            get { return (bool)GetValue(IsListVisibleProperty); }
            set { SetValue(IsListVisibleProperty, value); }
        }

        /// <summary>
        /// Passed through a binding to ItemsListView.ItemsSource. RecalculateListHeight also counts
        /// it in automatic mode, and ScrollSelectedItemInToView falls back to its first element.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Runs whenever SelectedItem changes, including changes pushed back from the list view
        /// through the two-way binding, so a row tapped by the user also scrolls and raises
        /// ItemSelected.
        /// </summary>
        private static void SelectedItemPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).OnItemSelected(newValue);
        }
        /// <summary>
        /// Bound two-way to ItemsListView.SelectedItem. The selected-value entry reads Text and
        /// Color from the list view's SelectedItem, so the selected object is expected to expose
        /// those properties.
        /// </summary>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Forwarded to ListView.HasUnevenRows. When rows are uneven, the fixed RowHeight used by
        /// RecalculateListHeight may not match the real row sizes.
        /// </summary>
        public bool ListHasUnevenRows
        {
            get { return (bool)GetValue(ListHasUnevenRowsProperty); }
            set { SetValue(ListHasUnevenRowsProperty, value); }
        }

        /// <summary>
        /// Either per-idiom size changing re-runs SetItemFontSize, so ItemFontSize stays in step
        /// with the size for the current device.
        /// </summary>
        private static void ItemFontSizePhonePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).SetItemFontSize();
        }
        /// <summary>
        /// FontSizeConverter lets XAML set this with a named size as well as a number.
        /// </summary>
        [TypeConverter(typeof(FontSizeConverter))]
        public double ItemFontSizePhone
        {
            get { return (double)GetValue(ItemFontSizePhoneProperty); }
            set { SetValue(ItemFontSizePhoneProperty, value); }
        }

        private static void ItemFontSizeTabletPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).SetItemFontSize();
        }
        [TypeConverter(typeof(FontSizeConverter))]
        public double ItemFontSizeTablet
        {
            get { return (double)GetValue(ItemFontSizeTabletProperty); }
            set { SetValue(ItemFontSizeTabletProperty, value); }
        }

        /// <summary>
        /// Computed value that the item labels bind to. Its private setter means it is written only
        /// by SetItemFontSize. The default of 28 is replaced by the constructor before first use.
        /// </summary>
        [TypeConverter(typeof(FontSizeConverter))]
        public double ItemFontSize
        {
            get { return (double)GetValue(ItemFontSizeProperty); }
            private set { SetValue(ItemFontSizeProperty, value); }
        }

        /// <summary>
        /// Bound to Label.MaxLines on every item label. The default of -1 leaves the line count
        /// unlimited.
        /// </summary>
        public int ItemMaxLines
        {
            get { return (int)GetValue(ItemMaxLinesProperty); }
            set { SetValue(ItemMaxLinesProperty, value); }
        }

        public LineBreakMode ItemLineBreakMode
        {
            get { return (LineBreakMode)GetValue(ItemLineBreakModeProperty); }
            set { SetValue(ItemLineBreakModeProperty, value); }
        }

        /// <summary>
        /// Controls the visibility of both the filter entry and the filter button in the header
        /// row.
        /// </summary>
        public bool CanFilter
        {
            get { return (bool)GetValue(CanFilterProperty); }
            set { SetValue(CanFilterProperty, value); }
        }

        /// <summary>
        /// Bound to the filter entry's Text. Entry.Text binds two-way by default, so typed text
        /// reaches this property even though it is declared one-way.
        /// </summary>
        public string FilterText
        {
            get { return (string)GetValue(FilterTextProperty); }
            set { SetValue(FilterTextProperty, value); }
        }

        /// <summary>
        /// Runs both when Return is pressed in the filter entry and when the filter image button is
        /// clicked. No command parameter is bound.
        /// </summary>
        public Command FilterCommand
        {
            get { return (Command)GetValue(FilterCommandProperty); }
            set { SetValue(FilterCommandProperty, value); }
        }

        /// <summary>
        /// A new row height changes the pixel height of the list, so the height is recomputed
        /// straight away.
        /// </summary>
        private static void RowHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).RecalculateListHeight();
        }
        /// <summary>
        /// Height of one list row, bound to ListView.RowHeight and multiplied by the row count in
        /// RecalculateListHeight. The constructor raises it to 80 on tablets.
        /// </summary>
        public int RowHeight
        {
            get { return (int)GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        private static void VisibleItemCountPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).RecalculateListHeight();
        }
        /// <summary>
        /// Selects either a fixed number of visible rows or automatic sizing from the item count.
        /// Changing it recomputes CalculatedListHeight.
        /// </summary>
        public ItemCount VisibleItemCount
        {
            get { return (ItemCount)GetValue(VisibleItemCountProperty); }
            set { SetValue(VisibleItemCountProperty, value); }
        }

        /// <summary>
        /// Written only by RecalculateListHeight and bound to the list view's HeightRequest. The
        /// default of 150 equals 30 times 5, matching the default row height and DefaultItemCount.
        /// </summary>
        public int CalculatedListHeight
        {
            get { return (int)GetValue(CalculatedListHeightProperty); }
            private set { SetValue(CalculatedListHeightProperty, value); }
        }

        public string DisabledMessage
        {
            get { return (string)GetValue(DisabledMessageProperty); }
            set { SetValue(DisabledMessageProperty, value); }
        }

        /// <summary>
        /// When true and DisabledMessage is not blank, clicking the arrow shows that message in an
        /// alert instead of opening the list.
        /// </summary>
        public bool ShowDisabledMessage
        {
            get { return (bool)GetValue(ShowDisabledMessageProperty); }
            set { SetValue(ShowDisabledMessageProperty, value); }
        }
        #endregion bindable properties

        /// <summary>
        /// Raised from OnItemSelected with the new SelectedItem value, which can be null when the
        /// selection is cleared.
        /// </summary>
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public DropDownList() : base()
        {
            // Must run first because it creates ItemsListView and DownImageButton, which
            // RowHeight's change callback and later methods use.
            InitializeComponent();

            // Setting RowHeight here fires RowHeightPropertyChanged, so CalculatedListHeight is
            // recomputed for the tablet row size as well. On tablets the automatic default becomes
            // 80 × 5 = 400.
            if (Device.Idiom == TargetIdiom.Tablet)
                RowHeight = 80;

            // Picks the phone size on phones and the tablet size on every other idiom.
            SetItemFontSize();
        }

        #region control events

        private async void DownImageButton_Clicked(object sender, EventArgs e)
        {
            // While the disabled message applies, the list never opens from the button and
            // IsListVisible is left unchanged.
            if (ShowDisabledMessage && !string.IsNullOrWhiteSpace(DisabledMessage))
            {
                DialogService dialog = new Services.DialogService();

                await dialog.DisplayAlert(string.Empty, DisabledMessage, "OK");

                return;
            }

            // Passes the opposite of the current visibility, so each click alternates between
            // opening and closing.
            await ToggleList(!IsListVisible);
        }

        /// <summary>
        /// Closes the list after any selection change. Selecting a row also updates SelectedItem
        /// through the two-way binding, which separately raises ItemSelected.
        /// </summary>
        private async void ItemsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            await ToggleList(false);
        }

        #endregion control events

        #region methods

        /// <summary>
        /// The arrow flip, height update and scroll all happen before IsListVisible changes, so the
        /// list appears already sized and positioned.
        /// </summary>
        private async Task ToggleList(bool open)
        {
            double rotation = 0;

            if (open)
                rotation = 180;

            // Flips the arrow image around the X axis over 10 ms: to 180 degrees when opening and
            // back to 0 when closing.
            await DownImageButton.RotateXTo(rotation, 10);

            RecalculateListHeight();

            if (open)
                ScrollSelectedItemInToView();

            IsListVisible = open;
        }

        /// <summary>
        /// Worked example with RowHeight 30: absolute 4 gives 120. Automatic mode with 3 items
        /// gives 90. Automatic mode with 0 items or 12 items uses 5 rows, giving 150. If neither
        /// flag is set, the previous height is kept.
        /// </summary>
        private void RecalculateListHeight()
        {
            if (VisibleItemCount.IsAbsolute)
            {
                CalculatedListHeight = RowHeight * VisibleItemCount.Value;
            }

            if (VisibleItemCount.IsAuto)
            {
                // A null count from TryCount is treated as zero, which then falls back to
                // DefaultItemCount.
                int itemCount = ItemsSource.TryCount() ?? 0;
                int visibleItemCount = (itemCount > 0) && (itemCount < DefaultItemCount) ? itemCount : DefaultItemCount;

                CalculatedListHeight = RowHeight * visibleItemCount;
            }
        }

        /// <summary>
        /// Reached through SelectedItemPropertyChanged. It scrolls before raising the event, so
        /// handlers run while the delayed scroll is still pending.
        /// </summary>
        protected void OnItemSelected(object item)
        {
            ScrollSelectedItemInToView();

            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(item));
        }

        /// <summary>
        /// Copies one of the two per-idiom sizes into ItemFontSize, which all item labels bind to.
        /// </summary>
        private void SetItemFontSize()
        {
            if (Device.Idiom == TargetIdiom.Phone)
                ItemFontSize = ItemFontSizePhone;
            else
                ItemFontSize = ItemFontSizeTablet;
        }

        /// <summary>
        /// With no selection it targets the first item of ItemsSource, so an opened list starts at
        /// its top entry.
        /// </summary>
        private void ScrollSelectedItemInToView()
        {
            object scrollToItem = SelectedItem;

            if (scrollToItem == null)
                scrollToItem = ItemsSource?.FirstOrDefault();

            // need to delay due to lack of I'd say OnAppearing
            Device.StartTimer(TimeSpan.FromSeconds(0.25), () =>
                {
                    // The timer callback is marshalled to the main thread before touching the list
                    // view. The item is centred without animation.
                    Device.BeginInvokeOnMainThread(() =>
                        ItemsListView.ScrollTo(scrollToItem, ScrollToPosition.Center, false));

                    // Returning false stops the timer, so the scroll runs once per call.
                    return false;
                });
        }

        #endregion methods

        /// <summary>
        /// These views are created in InitializeComponent. DownImageButton and ItemsListView are
        /// used later by ToggleList and ScrollSelectedItemInToView.
        /// </summary>
        private Frame MainFrame;
        private Entry SelectedValueEntry;
        private ImageButton DownImageButton;
        private ListView ItemsListView;

        /// <summary>
        /// Builds a three-row grid: the header and the selected-value frame size to their content,
        /// and the list frame takes the remaining star row. ItemsListView is created early because
        /// the selected-value entry binds to its SelectedItem. The template loaders are given the
        /// grid, the frame and the control so that style lookup can walk them.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            resources.SetAndLoadSource(new Uri("/Resources/DefaultStyles.xaml;assembly=Quararel.Xamarin", UriKind.RelativeOrAbsolute),
                "Resources/DefaultStyles.xaml", typeof(DropDownList).Assembly, null);
            // The single-line row (CreateItemTemplate) looks its label style up in the control's own dictionary.
            Resources = resources;

            var mainGrid = new Grid
            {
                Resources = resources,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                BackgroundColor = Color.Transparent
            };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Header row: caption, filter entry and filter button
            var headerRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            var headerStack = new StackLayout
            {
                Style = GetStaticResource<Style>(resources, "ControlHeaderStackLayoutStyle")
            };
            headerStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderVisible", source: this));

            var headerLabel = new Label
            {
                Margin = new Thickness(0),
                Style = GetStaticResource<Style>(resources, "ControlHeaderLabelStyle")
            };
            headerLabel.SetBinding(Label.TextProperty, new Binding("HeaderText", source: this));
            headerLabel.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled", source: this));
            headerStack.Children.Add(headerLabel);

            var colonLabel = new Label
            {
                Text = ":",
                Margin = new Thickness(0),
                Style = GetStaticResource<Style>(resources, "ControlHeaderLabelStyle")
            };
            colonLabel.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled", source: this));
            headerStack.Children.Add(colonLabel);

            headerRow.Children.Add(headerStack);

            var filterEntry = new Entry
            {
                Style = GetStaticResource<Style>(resources, "DropDownListFilterEntryStyle"),
                Placeholder = "Filter"
            };
            filterEntry.SetBinding(Entry.TextProperty, new Binding("FilterText", source: this));
            filterEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanFilter", source: this));
            filterEntry.SetBinding(Entry.PlaceholderColorProperty, new Binding("PlaceholderColor", source: this));
            filterEntry.SetBinding(Entry.ReturnCommandProperty, new Binding("FilterCommand", source: this));
            headerRow.Children.Add(filterEntry);

            var filterButton = new ImageButton
            {
                Style = GetStaticResource<Style>(resources, "DropDownListFilterImageButtonStyle")
            };
            filterButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanFilter", source: this));
            filterButton.SetBinding(ImageButton.CommandProperty, new Binding("FilterCommand", source: this));
            headerRow.Children.Add(filterButton);

            mainGrid.Children.Add(headerRow);

            ItemsListView = new ListView
            {
                VerticalOptions = LayoutOptions.Start,
                Style = GetStaticResource<Style>(resources, "DropDownListViewStyle")
            };

            // Selected value row
            MainFrame = new Frame
            {
                Style = GetStaticResource<Style>(resources, "ControlFrameStyle"),
                HasShadow = false
            };
            Grid.SetRow(MainFrame, 1);
            MainFrame.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEnabled", source: this));

            var selectionGrid = new Grid();
            var invertBoolConverter = new InverseBoolConverter();
            selectionGrid.Resources.Add("InvertBoolConv", invertBoolConverter);
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            SelectedValueEntry = new Entry
            {
                Style = GetStaticResource<Style>(resources, "DropDownEntryStyle")
            };
            SelectedValueEntry.SetBinding(Entry.TextProperty, new Binding("SelectedItem.Text", source: ItemsListView));
            SelectedValueEntry.SetBinding(VisualElement.BackgroundColorProperty, new Binding("SelectedItem.Color", source: ItemsListView));
            SelectedValueEntry.SetBinding(Entry.PlaceholderProperty, new Binding("HeaderText", source: this));
            SelectedValueEntry.SetBinding(Entry.PlaceholderColorProperty, new Binding("PlaceholderColor", source: this));
            selectionGrid.Children.Add(SelectedValueEntry);

            DownImageButton = new ImageButton
            {
                Style = GetStaticResource<Style>(resources, "DropDownImageButtonStyle")
            };
            Grid.SetColumn(DownImageButton, 1);
            DownImageButton.Clicked += DownImageButton_Clicked;
            selectionGrid.Children.Add(DownImageButton);

            var disabledOverlay = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Color = new Color(1, 1, 1, 0.501960813999176)
            };
            Grid.SetColumnSpan(disabledOverlay, 2);
            disabledOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEnabled", converter: invertBoolConverter, source: this));
            selectionGrid.Children.Add(disabledOverlay);

            MainFrame.Content = selectionGrid;
            mainGrid.Children.Add(MainFrame);

            // Drop-down list row
            var listFrame = new Frame
            {
                Style = GetStaticResource<Style>(resources, "DropDownListFrameStyle"),
                HasShadow = false
            };
            Grid.SetRow(listFrame, 2);
            listFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsListVisible", source: this));

            ItemsListView.SetBinding(ListView.RowHeightProperty, new Binding("RowHeight", source: this));
            ItemsListView.SetBinding(VisualElement.HeightRequestProperty, new Binding("CalculatedListHeight", source: this));
            ItemsListView.SetBinding(ListView.ItemsSourceProperty, new Binding("ItemsSource", source: this));
            ItemsListView.SetBinding(ListView.SelectedItemProperty, new Binding("SelectedItem", BindingMode.TwoWay, source: this));
            ItemsListView.ItemSelected += ItemsListView_ItemSelected;
            ItemsListView.SetBinding(ListView.HasUnevenRowsProperty, new Binding("ListHasUnevenRows", source: this));

            var itemTemplateSelector = new DropDownListItemTemplateSelector();

            var singleLineLoader = new SingleLineTemplateLoader { root = this };
            var singleLineTemplate = new DataTemplate(singleLineLoader.LoadDataTemplate);
            singleLineLoader.parentValues = new object[] { singleLineTemplate, itemTemplateSelector, ItemsListView, listFrame, mainGrid, this };
            itemTemplateSelector.SingleLineTemplate = singleLineTemplate;

            var twoLineLoader = new TwoLineTemplateLoader { root = this };
            var twoLineTemplate = new DataTemplate(twoLineLoader.LoadDataTemplate);
            twoLineLoader.parentValues = new object[] { twoLineTemplate, itemTemplateSelector, ItemsListView, listFrame, mainGrid, this };
            itemTemplateSelector.TwoLineTemplate = twoLineTemplate;

            ItemsListView.ItemTemplate = itemTemplateSelector;

            listFrame.Content = ItemsListView;
            mainGrid.Children.Add(listFrame);

            Children.Add(mainGrid);
        }

        /// <summary>
        /// Looks in the given dictionary first and then in the application's resources. It returns
        /// null when the key is absent from both or the value is not a T, leaving the default style
        /// in place.
        /// </summary>
        private static T GetStaticResource<T>(ResourceDictionary resources, string key) where T : class
        {
            if (resources.TryGetValue(key, out var value)
                || (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value)))
            {
                return value as T;
            }

            return null;
        }

        /// <summary>
        /// Creates the template used for each item of the drop-down list.
        /// </summary>
        private DataTemplate CreateItemTemplate()
        {
            // The label style is looked up on each call of the factory, that is, for each created
            // cell. If it is found in neither dictionary, the label keeps no explicit style.
            return new DataTemplate(() =>
            {
                var cell = new ExtendedViewCell();
                // Background shown behind the cell while it is selected.
                cell.SetValue(ExtendedViewCell.SelectedBackgroundColorProperty, Color.FromHex("#F17A00"));

                var label = new Label();
                // These relative bindings resolve against each row's item, so items need Text and
                // Color properties. Font size, max lines and line-break mode bind to the control
                // instead.
                label.SetBinding(Label.TextProperty, "Text");
                label.SetBinding(VisualElement.BackgroundColorProperty, "Color");

                object style;
                if (!Resources.TryGetValue("DropDownListViewItemLabelStyle", out style))
                {
                    Application.Current?.Resources.TryGetValue("DropDownListViewItemLabelStyle", out style);
                }

                label.Style = style as Style;
                label.SetBinding(Label.FontSizeProperty, new Binding(nameof(ItemFontSize), source: this));
                label.SetBinding(Label.MaxLinesProperty, new Binding(nameof(ItemMaxLines), source: this));
                label.SetBinding(Label.LineBreakModeProperty, new Binding(nameof(ItemLineBreakMode), source: this));

                cell.View = label;
                return cell;
            });
        }

        private sealed partial class TwoLineTemplateLoader
        {
            internal object[] parentValues;
            internal DropDownList root;

            internal object LoadDataTemplate()
            {
                // The control is found by type in parentValues, so the array must include it
                // before the first row is built. The loader's root field is not read here.
                var owner = parentValues.OfType<DropDownList>().FirstOrDefault();

                var cell = new ExtendedViewCell();
                cell.SetValue(ExtendedViewCell.SelectedBackgroundColorProperty, new Color(0.9450980424880981, 0.47843137383461, 0, 1));

                // Two rows: the item's Text on top and its DescriptionText below. The grid's
                // background follows the item's Color.
                var grid = new Grid { RowSpacing = 0 };
                grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Color"));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var textLabel = new Label();
                textLabel.SetBinding(Label.TextProperty, new Binding("Text"));
                textLabel.Style = FindStyle("DropDownListViewItemLabelStyle");
                // Both labels share the control's font size, max-lines and line-break settings, so
                // the description is styled the same as the main text.
                textLabel.SetBinding(Label.FontSizeProperty, new Binding("ItemFontSize", source: owner));
                textLabel.SetBinding(Label.MaxLinesProperty, new Binding("ItemMaxLines", source: owner));
                textLabel.SetBinding(Label.LineBreakModeProperty, new Binding("ItemLineBreakMode", source: owner));
                grid.Children.Add(textLabel);

                var descriptionLabel = new Label();
                Grid.SetRow(descriptionLabel, 1);
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("DescriptionText"));
                descriptionLabel.Style = FindStyle("DropDownListViewItemLabelStyle");
                descriptionLabel.SetBinding(Label.FontSizeProperty, new Binding("ItemFontSize", source: owner));
                descriptionLabel.SetBinding(Label.MaxLinesProperty, new Binding("ItemMaxLines", source: owner));
                descriptionLabel.SetBinding(Label.LineBreakModeProperty, new Binding("ItemLineBreakMode", source: owner));
                grid.Children.Add(descriptionLabel);

                cell.View = grid;
                return cell;
            }

            /// <summary>
            /// Checks the visual elements in parentValues in array order, here the list view, the
            /// list frame, the main grid and then the control, and returns the first match. The
            /// application dictionary is then read by indexer, so the key must exist there when no
            /// element has it.
            /// </summary>
            private Style FindStyle(string key)
            {
                foreach (var element in parentValues.OfType<VisualElement>())
                {
                    if (element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return (Style)value;
                }
                return (Style)Application.Current.Resources[key];
            }
        }

        /// <summary>
        /// Builds the single-line row of CreateItemTemplate. Its fields are those of TwoLineTemplateLoader.
        /// </summary>
        private sealed class SingleLineTemplateLoader
        {
            internal object[] parentValues;
            internal DropDownList root;
            private DataTemplate template;

            /// <summary>
            /// The item template from root.CreateItemTemplate is built on first use and cached.
            /// Each call then creates fresh cell content from it, so root must be set before the
            /// first row is requested.
            /// </summary>
            internal object LoadDataTemplate()
            {
                return (template ?? (template = root.CreateItemTemplate())).CreateContent();
            }
        }
    }
}
