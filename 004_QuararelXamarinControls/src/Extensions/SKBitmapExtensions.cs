using System;
using SkiaSharp;

namespace Quararel.Xamarin.Extensions
{
    public static class SKBitmapExtensions
    {
        /// <summary>
        /// Crops the middle of the bitmap to a longEdge x shortEdge rectangle, lying the same way as the bitmap
        /// (landscape or portrait), and scales it to exactly that size.
        /// </summary>
        public static SKBitmap CropAndResize(this SKBitmap bitmap, int longEdge, int shortEdge)
        {
            bool landscape = bitmap.Width >= bitmap.Height;
            int width = landscape ? longEdge : shortEdge;
            int height = landscape ? shortEdge : longEdge;

            // The largest centred part of the bitmap with the target's proportions.
            float scale = Math.Min(bitmap.Width / (float)width, bitmap.Height / (float)height);
            float cropWidth = width * scale, cropHeight = height * scale;
            var source = SKRect.Create((bitmap.Width - cropWidth) / 2, (bitmap.Height - cropHeight) / 2, cropWidth, cropHeight);

            var result = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
            {
                canvas.DrawBitmap(bitmap, source, SKRect.Create(width, height), paint);
            }
            return result;
        }

        /// <summary>
        /// Turns and flips the bitmap decoded by <paramref name="codec"/> so that it stands upright, by the orientation
        /// the photo was saved with (EXIF).
        /// </summary>
        public static SKBitmap Orient(this SKBitmap bitmap, SKCodec codec)
        {
            float w = bitmap.Width, h = bitmap.Height;
            SKMatrix matrix;
            switch (codec.EncodedOrigin)
            {
                case SKEncodedOrigin.TopRight: matrix = new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1); break;
                case SKEncodedOrigin.BottomRight: matrix = new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1); break;
                case SKEncodedOrigin.BottomLeft: matrix = new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1); break;
                case SKEncodedOrigin.LeftTop: matrix = new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1); break;
                case SKEncodedOrigin.RightTop: matrix = new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1); break;
                case SKEncodedOrigin.RightBottom: matrix = new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1); break;
                case SKEncodedOrigin.LeftBottom: matrix = new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1); break;
                default: matrix = SKMatrix.Identity; break;
            }

            // The last four origins swap width and height.
            bool turned = codec.EncodedOrigin >= SKEncodedOrigin.LeftTop;
            var result = turned ? new SKBitmap(bitmap.Height, bitmap.Width) : new SKBitmap(bitmap.Width, bitmap.Height);
            using (var canvas = new SKCanvas(result))
            {
                canvas.SetMatrix(matrix);
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            return result;
        }

        public static SKBitmap OrientCropAndResize(this SKBitmap bitmap, SKCodec codec, int longEdge, int shortEdge)
        {
            using (var oriented = bitmap.Orient(codec))
            {
                return oriented.CropAndResize(longEdge, shortEdge);
            }
        }
    }
}
