using Quararel.Xamarin.Converters;
using Quararel.Xamarin.Extensions;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Quararel.Xamarin.Controls
{
    #region Comments

    /// <summary>
    /// A reusable PhotoPicker for solution wide usage.
    /// 
    /// + Supports single and multiple photo capture and selection
    /// + Supports Styling - different default styles applied based on form factor (based on Device.Idiom)
    /// </summary>
    #endregion
    public partial class PhotoPicker : PrimaryControlBase
    {
        /// <summary>
        /// Builds the whole visual tree in code; no XAML file is loaded for this control.
        /// </summary>
        public PhotoPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Styles are looked up in the library dictionary first, then in application resources, so
        /// an app can supply its own.
        /// </summary>
        private void InitializeComponent()
        {
            Resources = new ResourceDictionary();
            Resources.SetAndLoadSource(new Uri("/Resources/DefaultStyles.xaml;assembly=Quararel.Xamarin", UriKind.RelativeOrAbsolute), "Resources/DefaultStyles.xaml", typeof(PhotoPicker).GetTypeInfo().Assembly, null);

            Style FindStyle(string key) =>
                (Style)(Resources.TryGetValue(key, out var value) ? value : Application.Current?.Resources[key]);

            ImageSource LoadImage(string resource) =>
                (ImageSource)((IMarkupExtension)new ImageResourceExtension { Source = resource }).ProvideValue(null);

            var resources = new ResourceDictionary
            {
                { "InvertBool", new InverseBoolConverter() },
                {
                    "MultiPhotoImageStyle", new Style(typeof(Image))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } }
                        }
                    }
                },
                {
                    "MultiPhotoGridStyle", new Style(typeof(Grid))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 100, Tablet = 150 } },
                            new Setter { Property = Layout.PaddingProperty, Value = new OnIdiom<Thickness> { Phone = new Thickness(0, 10, 10, 0), Tablet = new Thickness(0, 10, 10, 0) } }
                        }
                    }
                },
                {
                    "MultiPhotoDeleteButtonStyle", new Style(typeof(Button))
                    {
                        Setters =
                        {
                            new Setter { Property = VisualElement.HeightRequestProperty, Value = new OnIdiom<double> { Phone = 30, Tablet = 30 } },
                            new Setter { Property = VisualElement.WidthRequestProperty, Value = new OnIdiom<double> { Phone = 30, Tablet = 30 } },
                            new Setter { Property = Button.CornerRadiusProperty, Value = new OnIdiom<int> { Phone = 15, Tablet = 15 } },
                            new Setter { Property = View.MarginProperty, Value = new OnIdiom<Thickness> { Phone = new Thickness(0, -10, -10, 0), Tablet = new Thickness(0, -10, -10, 0) } },
                            new Setter { Property = Button.TextColorProperty, Value = Color.Red },
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.LightGray },
                            new Setter { Property = Button.PaddingProperty, Value = new Thickness(0) },
                            new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                            new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                            new Setter { Property = Button.FontSizeProperty, Value = new OnIdiom<double> { Tablet = 20 } },
                            new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold },
                            new Setter { Property = Button.BorderColorProperty, Value = Color.Gray },
                            new Setter { Property = Button.BorderWidthProperty, Value = 1d }
                        }
                    }
                }
            };

            var layoutGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 3,
                RowSpacing = 10,
                Resources = resources,
                ColumnDefinitions = { new ColumnDefinition() },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            var headerLayout = new StackLayout();
            Grid.SetRow(headerLayout, 0);

            var buttonsLayout = new FlexLayout();
            buttonsLayout.SetBinding(FlexLayout.DirectionProperty, new Binding("ButtonLayoutDirection", source: this));
            buttonsLayout.SetBinding(FlexLayout.JustifyContentProperty, new Binding("JustifyButtons", source: this));

            var headerLabel = new Label { Style = FindStyle("ControlHeaderLabelStyle"), Margin = new Thickness(5) };
            headerLabel.SetBinding(Label.TextProperty, new Binding("HeaderText", stringFormat: "{0}:", source: this));
            headerLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderVisible", source: this));
            buttonsLayout.Children.Add(headerLabel);

            var cameraFrame = new Frame { Style = FindStyle("PhotoPickerButtonFrameStyle"), Margin = new Thickness(5) };
            cameraFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCameraButtonShown", source: this));
            cameraFrame.HasShadow = false;
            var cameraTap = new TapGestureRecognizer();
            cameraTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UseCameraCommand", source: this));
            cameraFrame.GestureRecognizers.Add(cameraTap);
            var cameraGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            cameraGrid.Children.Add(new Label { Text = "Camera", Style = FindStyle("PhotoPickerButtonLabelStyle") });
            var cameraImage = new Image();
            Grid.SetColumn(cameraImage, 1);
            cameraImage.Source = LoadImage("Quararel.Xamarin.Images.Camera.png");
            cameraImage.Style = FindStyle("PhotoPickerButtonImageStyle");
            cameraGrid.Children.Add(cameraImage);
            cameraFrame.Content = cameraGrid;
            buttonsLayout.Children.Add(cameraFrame);

            var galleryFrame = new Frame { Style = FindStyle("PhotoPickerButtonFrameStyle"), Margin = new Thickness(5), MinimumWidthRequest = 250 };
            galleryFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGalleryButtonShown", source: this));
            galleryFrame.HasShadow = false;
            var galleryTap = new TapGestureRecognizer();
            galleryTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("UseGalleryCommand", source: this));
            galleryFrame.GestureRecognizers.Add(galleryTap);
            var galleryGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            galleryGrid.Children.Add(new Label { Text = "Gallery", Style = FindStyle("PhotoPickerButtonLabelStyle") });
            var galleryImage = new Image();
            Grid.SetColumn(galleryImage, 1);
            galleryImage.Source = LoadImage("Quararel.Xamarin.Images.Gallery.png");
            galleryImage.Style = FindStyle("PhotoPickerButtonImageStyle");
            galleryGrid.Children.Add(galleryImage);
            galleryFrame.Content = galleryGrid;
            buttonsLayout.Children.Add(galleryFrame);

            headerLayout.Children.Add(buttonsLayout);
            layoutGrid.Children.Add(headerLayout);

            var singleImage = new Image();
            Grid.SetRow(singleImage, 1);
            singleImage.SetBinding(Image.SourceProperty, new Binding("ImageSource", source: this));
            singleImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSingleImage", source: this));
            layoutGrid.Children.Add(singleImage);

            var imagesLayout = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceAround };
            Grid.SetRow(imagesLayout, 1);
            imagesLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("ImageSources", source: this));
            imagesLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowMultipleImages", source: this));
            BindableLayout.SetItemTemplate(imagesLayout, new DataTemplate(LoadImageTemplate));
            layoutGrid.Children.Add(imagesLayout);

            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsBusy", source: this));
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsBusy", source: this));
            Grid.SetRow(busyIndicator, 1);
            busyIndicator.Color = Color.Green;
            layoutGrid.Children.Add(busyIndicator);

            var errorLabel = new Label();
            Grid.SetRow(errorLabel, 2);
            errorLabel.SetBinding(Label.TextProperty, new Binding("ErrorMessage", source: this));
            errorLabel.TextColor = Color.Red;
            errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasError", source: this));
            layoutGrid.Children.Add(errorLabel);

            Children.Add(layoutGrid);
        }
    }
}
