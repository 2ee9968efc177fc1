using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Quararel.Maui.Helpers;
using SkiaSharp;

namespace Quararel.Maui.Pages;

/// <summary>
/// Edits <see cref="ImageSource"/>: turn it a quarter clockwise, or mark it up by drawing on it in
/// red. Save writes the result as a JPEG file in the cache folder and raises
/// <see cref="ImageEditorSave"/>; the page does not close itself.
/// </summary>
public class ImageEditorPage : ContentPage, IDrawable
{
    const int JpegQuality = 90;

    public static readonly BindableProperty ImageSourceProperty =
        BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ImageEditorPage), null,
            propertyChanged: (b, o, n) => ((ImageEditorPage)b).Load((ImageSource)n));

    public ImageSource ImageSource
    {
        get => (ImageSource)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public event EventHandler<ImageEditorSaveEventArgs> ImageEditorSave;

    readonly Image _Image;
    readonly GraphicsView _Marks;
    readonly List<List<PointF>> _Strokes = new();
    /// <summary>The picture being edited, once loaded and after every edit queued so far.</summary>
    Task<SKBitmap> _Loading = Task.FromResult<SKBitmap>(null);

    public ImageEditorPage()
    {
        _Image = new Image { Aspect = Aspect.AspectFit };
        _Marks = new GraphicsView { Drawable = this };
        _Marks.StartInteraction += (s, e) => { _Strokes.Add(new List<PointF> { e.Touches[0] }); _Marks.Invalidate(); };
        _Marks.DragInteraction += (s, e) => { _Strokes[^1].Add(e.Touches[0]); _Marks.Invalidate(); };

        var rotateButton = new Button { Text = "Rotate" };
        rotateButton.Clicked += async (s, e) => await Rotate();
        var clearButton = new Button { Text = "Clear" };
        clearButton.Clicked += (s, e) => { _Strokes.Clear(); _Marks.Invalidate(); };
        var saveButton = new Button { Text = "Save" };
        saveButton.Clicked += async (s, e) => await Save();

        var buttons = new Grid { ColumnSpacing = 5, ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star), new(GridLength.Star) } };
        buttons.Add(rotateButton, 0);
        buttons.Add(clearButton, 1);
        buttons.Add(saveButton, 2);

        var layout = new Grid { Padding = 10, RowSpacing = 10, RowDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        layout.Add(_Image, 0, 0);
        layout.Add(_Marks, 0, 0);
        layout.Add(buttons, 0, 1);
        Content = layout;
    }

    void Load(ImageSource source)
    {
        _Strokes.Clear();
        _Loading = ReadUpright(source);
        Show(_Loading);
    }

    static async Task<SKBitmap> ReadUpright(ImageSource source)
    {
        byte[] bytes = source switch
        {
            null => null,
            StreamImageSource streamSource => await ReadAll(await streamSource.Stream(CancellationToken.None)),
            FileImageSource fileSource => await File.ReadAllBytesAsync(fileSource.File),
            _ => throw new NotSupportedException("Only stream and file images can be edited.")
        };

        return bytes == null ? null : ImageTools.DecodeUpright(bytes);
    }

    static async Task<byte[]> ReadAll(Stream stream)
    {
        using var memory = new MemoryStream();
        using (stream)
            await stream.CopyToAsync(memory);
        return memory.ToArray();
    }

    async void Show(Task<SKBitmap> loading)
    {
        var bitmap = await loading;
        var bytes = bitmap == null ? null : ImageTools.ToJpeg(bitmap, JpegQuality);
        _Image.Source = bytes == null ? null : ImageSource.FromStream(() => new MemoryStream(bytes));
        _Marks.Invalidate();
    }

    async Task Rotate()
    {
        _Loading = Then(_Loading, bitmap => ImageTools.RotateClockwise(DrawMarks(bitmap)));
        Show(_Loading);
        await _Loading;
    }

    async Task Save()
    {
        // The marks stay in the working bitmap, so Save does not start the edit over.
        _Loading = Then(_Loading, DrawMarks);
        var bitmap = await _Loading;
        if (bitmap == null)
            return;

        var location = Path.Combine(FileSystem.CacheDirectory, $"{Guid.NewGuid()}.jpg");
        await File.WriteAllBytesAsync(location, ImageTools.ToJpeg(bitmap, JpegQuality));

        ImageEditorSave?.Invoke(this, new ImageEditorSaveEventArgs(location));
    }

    /// <summary>
    /// Queues an edit after the load and the edits before it, so quick taps apply in order.
    /// </summary>
    static async Task<SKBitmap> Then(Task<SKBitmap> previous, Func<SKBitmap, SKBitmap> edit)
    {
        var bitmap = await previous;
        return bitmap == null ? null : edit(bitmap);
    }

    void IDrawable.Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.StrokeColor = Colors.Red;
        canvas.StrokeSize = 4;
        canvas.StrokeLineCap = LineCap.Round;
        foreach (var stroke in _Strokes)
        {
            var path = new PathF(stroke[0]);
            foreach (var point in stroke.Skip(1))
                path.LineTo(point);
            canvas.DrawPath(path);
        }
    }

    /// <summary>
    /// Burns the drawn marks into the bitmap, mapping the screen points onto the picture as shown
    /// with AspectFit, and forgets them.
    /// </summary>
    SKBitmap DrawMarks(SKBitmap bitmap)
    {
        if (_Strokes.Count == 0)
            return bitmap;

        // Before layout (no size yet) screen points are taken as picture pixels.
        var scale = _Marks.Width > 0 && _Marks.Height > 0
            ? (float)Math.Min(_Marks.Width / bitmap.Width, _Marks.Height / bitmap.Height)
            : 1f;
        var left = _Marks.Width > 0 ? (float)(_Marks.Width - bitmap.Width * scale) / 2 : 0;
        var top = _Marks.Height > 0 ? (float)(_Marks.Height - bitmap.Height * scale) / 2 : 0;

        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { Color = SKColors.Red, Style = SKPaintStyle.Stroke, StrokeWidth = 4 / scale, StrokeCap = SKStrokeCap.Round, IsAntialias = true };
        foreach (var stroke in _Strokes)
        {
            using var path = new SKPath();
            path.MoveTo((stroke[0].X - left) / scale, (stroke[0].Y - top) / scale);
            foreach (var point in stroke.Skip(1))
                path.LineTo((point.X - left) / scale, (point.Y - top) / scale);
            canvas.DrawPath(path, paint);
        }

        _Strokes.Clear();
        _Marks.Invalidate();
        return bitmap;
    }
}
