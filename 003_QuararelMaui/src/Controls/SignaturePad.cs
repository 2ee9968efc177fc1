/*
 * Keeps finger strokes as lists of points and draws them live on a GraphicsView. Accept redraws
 * them with SkiaSharp into a cropped PNG and writes it to ImageBytes. ImageBytes is two-way and
 * also set from outside, so its change handler checks _IsAccepting: its own writes keep the
 * strokes, while outside writes drop them. UpdateStoredImage runs when the bytes change, when
 * IsShowSignaturePad changes and when a stroke starts, so the stored-signature overlay follows all
 * three.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SkiaSharp;

namespace Quararel.Maui.Controls;

/// <summary>
/// A pad to sign on with a finger. Accept turns the drawing into a PNG in <see cref="ImageBytes"/>;
/// Clear wipes the drawing and the bytes. When <see cref="IsShowSignaturePad"/> is true, bytes set
/// from outside (a stored signature) are shown until the user starts drawing a new one.
/// </summary>
public class SignaturePad : ContentView, IDrawable
{
    /// <summary>
    /// Used both on screen and in the PNG, so the saved lines are as thick as the drawn ones.
    /// </summary>
    const float StrokeWidth = 3;
    /// <summary>
    /// Margin in pixels that ToPng leaves around the drawn area on every side.
    /// </summary>
    const int ImagePadding = 10;

    public static readonly BindableProperty ImageBytesProperty =
        BindableProperty.Create(nameof(ImageBytes), typeof(byte[]), typeof(SignaturePad), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SignaturePad)b).OnImageBytesChanged());

    public static readonly BindableProperty IsShowSignaturePadProperty =
        BindableProperty.Create(nameof(IsShowSignaturePad), typeof(bool), typeof(SignaturePad), false,
            propertyChanged: (b, o, n) => ((SignaturePad)b).UpdateStoredImage());

    public static readonly BindableProperty AcceptButtonBGColorProperty =
        BindableProperty.Create(nameof(AcceptButtonBGColor), typeof(Color), typeof(SignaturePad), Colors.Green);

    public byte[] ImageBytes
    {
        get => (byte[])GetValue(ImageBytesProperty);
        set => SetValue(ImageBytesProperty, value);
    }

    public bool IsShowSignaturePad
    {
        get => (bool)GetValue(IsShowSignaturePadProperty);
        set => SetValue(IsShowSignaturePadProperty, value);
    }

    public Color AcceptButtonBGColor
    {
        get => (Color)GetValue(AcceptButtonBGColorProperty);
        set => SetValue(AcceptButtonBGColorProperty, value);
    }

    /// <summary>
    /// Each inner list is one stroke in canvas coordinates, and the last list is the stroke being
    /// drawn.
    /// </summary>
    readonly List<List<PointF>> _Strokes = new();
    readonly GraphicsView _Canvas;
    readonly Image _StoredImage;
    /// <summary>
    /// True only while Accept writes ImageBytes, so OnImageBytesChanged keeps the strokes it has
    /// just rendered.
    /// </summary>
    bool _IsAccepting;

    public SignaturePad()
    {
        _Canvas = new GraphicsView { Drawable = this, HeightRequest = 200, BackgroundColor = Colors.White };
        // Only the first touch is used, so a second finger adds no stroke.
        _Canvas.StartInteraction += (s, e) => { StartStroke(e.Touches[0]); };
        _Canvas.DragInteraction += (s, e) => { ContinueStroke(e.Touches[0]); };

        // InputTransparent lets touches reach the canvas beneath it in the same grid cell.
        _StoredImage = new Image { InputTransparent = true, IsVisible = false, Aspect = Aspect.AspectFit };

        var clearButton = new Button { Text = "Clear", BackgroundColor = Colors.Gray, TextColor = Colors.White };
        clearButton.Clicked += (s, e) => Clear();

        var acceptButton = new Button { Text = "Accept", TextColor = Colors.White };
        // The binding names this control as its source, so it follows AcceptButtonBGColor whatever
        // the BindingContext is.
        acceptButton.SetBinding(BackgroundColorProperty, new Binding(nameof(AcceptButtonBGColor), source: this));
        acceptButton.Clicked += (s, e) => Accept();

        var buttons = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) } };
        buttons.Add(clearButton, 0);
        buttons.Add(acceptButton, 1);

        // Both children share one cell, so the stored image lies over the canvas.
        var pad = new Grid { _Canvas, _StoredImage };
        Content = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { new Border { Stroke = Colors.Black, StrokeThickness = 1, Content = pad }, buttons }
        };
    }

    void StartStroke(PointF point)
    {
        _Strokes.Add(new List<PointF> { point });
        // Hides a shown stored signature as soon as the first stroke exists.
        UpdateStoredImage();
        _Canvas.Invalidate();
    }

    void ContinueStroke(PointF point)
    {
        // A drag that arrives with no stroke started gets a fresh stroke, so _Strokes[^1] has
        // something to point to.
        if (_Strokes.Count == 0)
            _Strokes.Add(new List<PointF>());
        _Strokes[^1].Add(point);
        _Canvas.Invalidate();
    }

    /// <summary>Does nothing while nothing has been drawn.</summary>
    public void Accept()
    {
        if (_Strokes.Count == 0)
            return;

        _IsAccepting = true;
        ImageBytes = ToPng();
        _IsAccepting = false;
    }

    public void Clear()
    {
        _Strokes.Clear();
        // If the bytes were not already null, this runs OnImageBytesChanged, which hides the
        // stored image.
        ImageBytes = null;
        _Canvas.Invalidate();
    }

    void OnImageBytesChanged()
    {
        // New bytes from outside replace the drawing; bytes from Accept are that drawing.
        if (!_IsAccepting)
        {
            _Strokes.Clear();
            _Canvas.Invalidate();
        }
        UpdateStoredImage();
    }

    void UpdateStoredImage()
    {
        var bytes = ImageBytes;
        // Shown only when the feature is on, bytes exist and nothing has been drawn.
        _StoredImage.IsVisible = IsShowSignaturePad && bytes != null && _Strokes.Count == 0;
        // The local copy ties the stream factory to the bytes read here, not to whatever
        // ImageBytes holds when the image loads.
        _StoredImage.Source = _StoredImage.IsVisible ? ImageSource.FromStream(() => new MemoryStream(bytes)) : null;
    }

    void IDrawable.Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.StrokeColor = Colors.Black;
        canvas.StrokeSize = StrokeWidth;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;

        foreach (var stroke in _Strokes)
        {
            var path = new PathF(stroke[0]);
            // A single tap gives a one-point stroke, drawn as a dot.
            foreach (var point in stroke.Count == 1 ? stroke : stroke.Skip(1))
                path.LineTo(point);
            canvas.DrawPath(path);
        }
    }

    /// <summary>
    /// Black strokes on white, cropped to the drawn area plus a small margin.
    /// </summary>
    byte[] ToPng()
    {
        var points = _Strokes.SelectMany(x => x).ToList();
        // Example: X values 50 to 150 give left 40 and width ceil(150 − 40) + 10 = 120, so point
        // 50 lands at 10 and point 150 at 110, a 10-pixel margin on both sides.
        float left = points.Min(p => p.X) - ImagePadding, top = points.Min(p => p.Y) - ImagePadding;
        int width = (int)Math.Ceiling(points.Max(p => p.X) - left) + ImagePadding;
        int height = (int)Math.Ceiling(points.Max(p => p.Y) - top) + ImagePadding;

        // The surface is only as large as the padded bounding box of the strokes, not the whole
        // pad.
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Clear(SKColors.White);
        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = StrokeWidth,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };
        foreach (var stroke in _Strokes)
        {
            using var path = new SKPath();
            // Subtracting left and top moves each point from canvas coordinates into the cropped
            // bitmap.
            path.MoveTo(stroke[0].X - left, stroke[0].Y - top);
            foreach (var point in stroke.Count == 1 ? stroke : stroke.Skip(1))
                path.LineTo(point.X - left, point.Y - top);
            surface.Canvas.DrawPath(path, paint);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
