using Quararel.Xamarin.Controls.Base;
using Quararel.Xamarin.Converters;
using Quararel.Xamarin.Templates;
using System;
using Xamarin.Forms;

namespace Quararel.Xamarin.Controls
{
    public partial class DropDownList : PrimaryControlBase
    {
        private Frame MainFrame;
        private Entry SelectedValueEntry;
        private ImageButton DownImageButton;
        private ListView ItemsListView;

        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            resources.SetAndLoadSource(new Uri("/Resources/DefaultStyles.xaml;assembly=Quararel.Xamarin", UriKind.RelativeOrAbsolute),
                "Resources/DefaultStyles.xaml", typeof(DropDownList).Assembly, null);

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
        /// Looks up a style in the control's own dictionary first, then in the application's
        /// resources; returns null when the key is in neither, or the value is not a T.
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
    }
}
