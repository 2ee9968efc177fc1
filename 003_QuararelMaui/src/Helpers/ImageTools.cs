using SkiaSharp;

namespace Quararel.Maui.Helpers;

/// <summary>
/// The bitmap work of the photo controls: upright decoding, quarter turns, crop-and-resize, JPEG.
/// </summary>
static class ImageTools
{
    /// <summary>
    /// Decodes a photo and turns it the way its EXIF orientation says, so its pixels stand upright.
    /// </summary>
    public static SKBitmap DecodeUpright(byte[] bytes)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(bytes))
            ?? throw new InvalidOperationException("The image could not be read.");
        var bitmap = SKBitmap.Decode(codec);

        return codec.EncodedOrigin == SKEncodedOrigin.TopLeft ? bitmap : Transform(bitmap, codec.EncodedOrigin);
    }

    public static SKBitmap RotateClockwise(SKBitmap bitmap) => Transform(bitmap, SKEncodedOrigin.RightTop);

    /// <summary>
    /// Cuts the largest centred rectangle with the target's proportions and scales it to
    /// longEdge x shortEdge, lying the same way (landscape or portrait) as the photo.
    /// </summary>
    public static SKBitmap CropAndResize(SKBitmap bitmap, int longEdge, int shortEdge)
    {
        var (width, height) = bitmap.Width >= bitmap.Height ? (longEdge, shortEdge) : (shortEdge, longEdge);
        var scale = Math.Max((float)width / bitmap.Width, (float)height / bitmap.Height);
        float cropWidth = width / scale, cropHeight = height / scale;
        var source = SKRect.Create((bitmap.Width - cropWidth) / 2, (bitmap.Height - cropHeight) / 2, cropWidth, cropHeight);

        var result = new SKBitmap(width, height);
        using var canvas = new SKCanvas(result);
        using var image = SKImage.FromBitmap(bitmap);
        canvas.DrawImage(image, source, SKRect.Create(width, height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        return result;
    }

    public static byte[] ToJpeg(SKBitmap bitmap, int quality)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>Draws the bitmap into a new one through the mirror or turn of an EXIF origin.</summary>
    static SKBitmap Transform(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        float w = bitmap.Width, h = bitmap.Height;
        // Maps a source pixel (x, y) to its place in the upright image.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
            _ => SKMatrix.Identity
        };
        var turned = origin >= SKEncodedOrigin.LeftTop;

        var result = new SKBitmap(turned ? bitmap.Height : bitmap.Width, turned ? bitmap.Width : bitmap.Height);
        using (var canvas = new SKCanvas(result))
        {
            canvas.SetMatrix(matrix);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        bitmap.Dispose();
        return result;
    }
}
