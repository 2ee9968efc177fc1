/*
 * A radio-button list control that keeps a two-way SelectedItem in step with which item is
 * checked, and picks a row or column flex direction from the item count. Setting ItemsSource moves
 * the CollectionChanged subscription from the old observable collection to the new one, then
 * re-runs the layout choice, so later adds and removes re-run it too. Checking a button looks up
 * the matching item by its string Value and writes it to SelectedItem. The SelectedItem change
 * handler then sets IsChecked on each RadioButtonListItem in the source.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using Microsoft.Maui.Layouts;

using Quararel.Maui.Extensions;
using Quararel.Maui.Models;
using Quararel.Maui.Models.Enums;

namespace Quararel.Maui.Controls
{
    public partial class RadioButtonList : PrimaryControlBase
    {
        #region ItemsSource

        /// <summary>
        /// The default list is created once, when the property is registered.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(RadioButtonList),
            defaultValue: new List<RadioButtonListItem>(),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: ItemsSourcePropertyChanged);

        private static void ItemsSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var self = (RadioButtonList)bindable;

            // Only ObservableCollection<RadioButtonListItem> sources are watched; with any other
            // IEnumerable, layout is recomputed only when ItemsSource itself is replaced.
            if (oldValue is ObservableCollection<RadioButtonListItem> oldCollection)
            {
                oldCollection.CollectionChanged -= self.ItemsSource_CollectionChanged;
            }

            if (newValue is ObservableCollection<RadioButtonListItem> newCollection)
            {
                newCollection.CollectionChanged += self.ItemsSource_CollectionChanged;
            }

            self.UpdateLayout();
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        #endregion ItemsSource

        #region SelectedItem

        /// <summary>
        /// TwoWay by default, so a selection made by tapping flows back to the bound source.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem),
            typeof(object),
            typeof(RadioButtonList),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: SelectedItemPropertyChanged);

        private static void SelectedItemPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var self = (RadioButtonList)bindable;
            self.CheckSelectedRadioButton();
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        #endregion SelectedItem

        public static readonly BindableProperty ItemLayoutDirectionProperty = BindableProperty.Create(nameof(ItemLayoutDirection),
            typeof(FlexDirection),
            typeof(RadioButtonList),
            defaultValue: FlexDirection.Column,
            defaultBindingMode: BindingMode.OneWay);

        public FlexDirection ItemLayoutDirection { get => (FlexDirection)GetValue(ItemLayoutDirectionProperty); set => SetValue(ItemLayoutDirectionProperty, value); }

        public static readonly BindableProperty ItemLayoutModeProperty = BindableProperty.Create(nameof(ItemLayoutMode),
            typeof(RadioButtonListLayoutMode),
            typeof(RadioButtonList),
            defaultValue: RadioButtonListLayoutMode.Auto,
            defaultBindingMode: BindingMode.OneWay);

        public RadioButtonListLayoutMode ItemLayoutMode { get => (RadioButtonListLayoutMode)GetValue(ItemLayoutModeProperty); set => SetValue(ItemLayoutModeProperty, value); }

        public RadioButtonList()
        {
            InitializeComponent();
        }

        private void ColoredRadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // CheckedChanged also fires for the button being unchecked; handling that event would
            // overwrite the new selection.
            if (!e.Value) return; // Return if not checked.

            var rbtn = (ColoredRadioButton)sender;

            // If the button's Value is not a string, selectedValue is null, so only items with a
            // null Value can match.
            var selectedValue = rbtn.Value as string;

            // FirstOrDefault takes the first match when values repeat, and yields null when
            // nothing matches, which clears the selection.
            SelectedItem = ItemsSource.OfType<RadioButtonListItem>().Where(x => x.Value == selectedValue).FirstOrDefault();
        }

        private void CheckSelectedRadioButton()
        {
            if (ItemsSource is null) return;

            foreach (var item in ItemsSource)
            {
                if (item is RadioButtonListItem button)
                {
                    // Only the item equal to SelectedItem is checked and the rest are cleared; a
                    // null SelectedItem clears them all.
                    button.IsChecked = item.Equals(SelectedItem);
                }
            }
        }

        private void UpdateLayout()
        {
            // In Manual mode, ItemLayoutDirection is left as the caller set it.
            if (ItemLayoutMode == RadioButtonListLayoutMode.Manual) return;

            // For example, if TryCount reports four items the direction is Row, and for three
            // items it is Column.
            if (ItemsSource is not null && ItemsSource.TryCount() > 3)
            {
                ItemLayoutDirection = FlexDirection.Row;
            }
            else
            {
                ItemLayoutDirection = FlexDirection.Column;
            }
        }

        /// <summary>
        /// Only the layout is recomputed here; checked states are not re-applied to added items.
        /// </summary>
        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateLayout();
        }
    }
}
