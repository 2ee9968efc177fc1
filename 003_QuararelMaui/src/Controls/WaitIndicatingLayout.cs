/*
 * Puts a full-size overlay into the layout that covers the page content while IsBusy is true. The
 * overlay holds a spinner and a message label. Every part of it is bound to this layout's own
 * properties, with the layout named as the source, so a page only sets IsBusy, BusyMessage and the
 * two colours, whatever its BindingContext is.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Quararel.Maui.Controls;

/// <summary>
/// An AbsoluteLayout for page content that, while <see cref="IsBusy"/> is true, covers the content
/// with a spinning indicator and <see cref="BusyMessage"/> and blocks touches to it.
/// </summary>
public class WaitIndicatingLayout : AbsoluteLayout
{
    public static readonly BindableProperty IsBusyProperty =
        BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(WaitIndicatingLayout), false);

    public static readonly BindableProperty BusyMessageProperty =
        BindableProperty.Create(nameof(BusyMessage), typeof(string), typeof(WaitIndicatingLayout), null);

    public static readonly BindableProperty MessageColorProperty =
        BindableProperty.Create(nameof(MessageColor), typeof(Color), typeof(WaitIndicatingLayout), Colors.Black);

    public static readonly BindableProperty ActivityIndicatorColorProperty =
        BindableProperty.Create(nameof(ActivityIndicatorColor), typeof(Color), typeof(WaitIndicatingLayout), Colors.Black);

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string BusyMessage
    {
        get => (string)GetValue(BusyMessageProperty);
        set => SetValue(BusyMessageProperty, value);
    }

    public Color MessageColor
    {
        get => (Color)GetValue(MessageColorProperty);
        set => SetValue(MessageColorProperty, value);
    }

    public Color ActivityIndicatorColor
    {
        get => (Color)GetValue(ActivityIndicatorColorProperty);
        set => SetValue(ActivityIndicatorColorProperty, value);
    }

    public WaitIndicatingLayout()
    {
        var indicator = new ActivityIndicator();
        // The spinner runs only while busy, so it does no animation work while the cover is
        // hidden.
        indicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(IsBusy), source: this));
        indicator.SetBinding(ActivityIndicator.ColorProperty, new Binding(nameof(ActivityIndicatorColor), source: this));

        var message = new Label { HorizontalTextAlignment = TextAlignment.Center };
        message.SetBinding(Label.TextProperty, new Binding(nameof(BusyMessage), source: this));
        message.SetBinding(Label.TextColorProperty, new Binding(nameof(MessageColor), source: this));

        // The half-transparent white cover takes the touches while busy. The content children come
        // from XAML after this, so a high ZIndex keeps the cover above them.
        var overlay = new Grid
        {
            BackgroundColor = Color.FromRgba(1, 1, 1, 0.5),
            ZIndex = int.MaxValue,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 10,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { indicator, message }
                }
            }
        };
        // The same IsBusy value shows or hides the whole cover, so touches reach the content once
        // the layout is no longer busy.
        overlay.SetBinding(IsVisibleProperty, new Binding(nameof(IsBusy), source: this));
        // With AbsoluteLayoutFlags.All, these bounds are proportions: on a 400 x 800 layout the
        // cover sits at 0,0 and measures 400 x 800, and it follows any later resize.
        SetLayoutBounds((IView)overlay, new Rect(0, 0, 1, 1));
        SetLayoutFlags((IView)overlay, AbsoluteLayoutFlags.All);

        // The cover is the first child. The content children from XAML are added after it.
        Children.Add(overlay);
    }
}
