using Quararel.Xamarin.Events;
using Quararel.Xamarin.Extensions;
using Quararel.Xamarin.Models;
using Quararel.Xamarin.Services;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quararel.Xamarin.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropDownList : PrimaryControlBase
    {
        /// <summary>
        /// Row count used when VisibleItemCount is auto and the source is empty, uncountable or
        /// larger.
        /// </summary>
        const int DefaultItemCount = 5;

        #region bindable properties

        public bool IsListVisible
        {
            get { return (bool)GetValue(IsListVisibleProperty); }
            set { SetValue(IsListVisibleProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Runs for programmatic assignments too, including null, so ItemSelected is not only a
        /// user-tap event.
        /// </summary>
        private static void SelectedItemPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).OnItemSelected(newValue);
        }
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public bool ListHasUnevenRows
        {
            get { return (bool)GetValue(ListHasUnevenRowsProperty); }
            set { SetValue(ListHasUnevenRowsProperty, value); }
        }

        private static void ItemFontSizePhonePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).SetItemFontSize();
        }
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

        [TypeConverter(typeof(FontSizeConverter))]
        public double ItemFontSize
        {
            get { return (double)GetValue(ItemFontSizeProperty); }
            private set { SetValue(ItemFontSizeProperty, value); }
        }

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

        public bool CanFilter
        {
            get { return (bool)GetValue(CanFilterProperty); }
            set { SetValue(CanFilterProperty, value); }
        }

        public string FilterText
        {
            get { return (string)GetValue(FilterTextProperty); }
            set { SetValue(FilterTextProperty, value); }
        }

        public Command FilterCommand
        {
            get { return (Command)GetValue(FilterCommandProperty); }
            set { SetValue(FilterCommandProperty, value); }
        }

        private static void RowHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).RecalculateListHeight();
        }
        public int RowHeight
        {
            get { return (int)GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        private static void VisibleItemCountPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DropDownList)bindable).RecalculateListHeight();
        }
        public ItemCount VisibleItemCount
        {
            get { return (ItemCount)GetValue(VisibleItemCountProperty); }
            set { SetValue(VisibleItemCountProperty, value); }
        }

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

        public bool ShowDisabledMessage
        {
            get { return (bool)GetValue(ShowDisabledMessageProperty); }
            set { SetValue(ShowDisabledMessageProperty, value); }
        }
        #endregion bindable properties

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public DropDownList() : base()
        {
            InitializeComponent();

            // Assigning RowHeight here also recalculates the list height through its change
            // callback.
            if (Device.Idiom == TargetIdiom.Tablet)
                RowHeight = 80;

            // Called here because the change callbacks only fire when a size property is changed,
            // not for the defaults.
            SetItemFontSize();
        }

        #region control events

        private async void DownImageButton_Clicked(object sender, EventArgs e)
        {
            // The message replaces opening only when both the flag is set and the text is not
            // blank. Otherwise the list toggles as usual.
            if (ShowDisabledMessage && !string.IsNullOrWhiteSpace(DisabledMessage))
            {
                DialogService dialog = new Services.DialogService();

                await dialog.DisplayAlert(string.Empty, DisabledMessage, "OK");

                return;
            }

            await ToggleList(!IsListVisible);
        }

        /// <summary>
        /// Any selection in the list closes it.
        /// </summary>
        private async void ItemsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            await ToggleList(false);
        }

        #endregion control events

        #region methods

        /// <summary>
        /// Order matters: the height is recalculated and the scroll queued before IsListVisible
        /// flips, so the list opens at its current size, and the delayed scroll runs once it is
        /// showing.
        /// </summary>
        private async Task ToggleList(bool open)
        {
            double rotation = 0;

            if (open)
                rotation = 180;

            // 180 turns the arrow over while open; 0 restores it. The 10 ms duration makes this
            // nearly instant.
            await DownImageButton.RotateXTo(rotation, 10);

            RecalculateListHeight();

            if (open)
                ScrollSelectedItemInToView();

            IsListVisible = open;
        }

        /// <summary>
        /// Both checks are independent; if the count is neither absolute nor auto, the previous
        /// height is kept.
        /// </summary>
        private void RecalculateListHeight()
        {
            if (VisibleItemCount.IsAbsolute)
            {
                // For example, RowHeight 80 with Value 7 gives 560.
                CalculatedListHeight = RowHeight * VisibleItemCount.Value;
            }

            // Auto shows the real item count up to DefaultItemCount, and DefaultItemCount when the
            // count is zero or unknown. With RowHeight 80: 3 items give 240, 12 items give 400, an
            // empty list gives 400.
            if (VisibleItemCount.IsAuto)
            {
                int itemCount = ItemsSource.TryCount() ?? 0;
                int visibleItemCount = (itemCount > 0) && (itemCount < DefaultItemCount) ? itemCount : DefaultItemCount;

                CalculatedListHeight = RowHeight * visibleItemCount;
            }
        }

        protected void OnItemSelected(object item)
        {
            ScrollSelectedItemInToView();

            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(item));
        }

        private void SetItemFontSize()
        {
            // Every idiom other than Phone gets the tablet size.
            if (Device.Idiom == TargetIdiom.Phone)
                ItemFontSize = ItemFontSizePhone;
            else
                ItemFontSize = ItemFontSizeTablet;
        }

        private void ScrollSelectedItemInToView()
        {
            // With nothing selected, the list is scrolled to its first item instead.
            object scrollToItem = SelectedItem;

            if (scrollToItem == null)
                scrollToItem = ItemsSource?.FirstOrDefault();

            // need to delay due to lack of I'd say OnAppearing
            Device.StartTimer(TimeSpan.FromSeconds(0.25), () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                        ItemsListView.ScrollTo(scrollToItem, ScrollToPosition.Center, false));

                    return false;
                });
        }

        #endregion methods
    }
}
