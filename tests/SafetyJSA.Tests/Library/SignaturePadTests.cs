/*
 * Draws one stroke on the signature pad's graphics view and checks that Accept writes a cropped
 * PNG of it to the two-way bound bytes, that Accept with nothing drawn leaves them null, and that
 * Clear sets them back to null.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Controls;
using SkiaSharp;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class SignaturePadTests
{
    class SignatureViewModel
    {
        public byte[] SignatureBytes { get; set; }
    }

    [Fact]
    public void Accept_gives_the_drawn_strokes_as_a_cropped_png_and_clear_removes_them() => MauiUi.Run(() =>
    {
        var vm = new SignatureViewModel();
        var pad = new SignaturePad();
        pad.SetBinding(SignaturePad.ImageBytesProperty, new Binding(nameof(vm.SignatureBytes), BindingMode.TwoWay));
        MauiUi.OnPage(pad, vm);
        IGraphicsView canvas = MauiUi.Find<GraphicsView>(pad)[0];
        var buttons = MauiUi.Find<Button>(pad);

        // With no stroke drawn yet, Accept produces no image.
        buttons.Single(b => b.Text == "Accept").SendClicked();
        Assert.Null(vm.SignatureBytes);

        canvas.StartInteraction([new PointF(100, 100)]);
        canvas.DragInteraction([new PointF(150, 130)]);
        canvas.EndInteraction([new PointF(150, 130)], true);
        buttons.Single(b => b.Text == "Accept").SendClicked();

        using var png = SKBitmap.Decode(vm.SignatureBytes);
        Assert.Equal(SKEncodedImageFormat.Png, SKCodec.Create(new SKMemoryStream(vm.SignatureBytes)).EncodedFormat);
        // The 50 x 30 stroke plus a 10 pixel margin on each side.
        Assert.Equal((70, 50), (png.Width, png.Height));
        // A pixel near the corner lies in the margin and stays white, while the centre at 35, 25
        // falls on the stroke, which runs from 10, 10 to 60, 40 after cropping, and is dark.
        Assert.Equal(SKColors.White, png.GetPixel(2, 48));
        Assert.True(png.GetPixel(35, 25).Red < 100);

        buttons.Single(b => b.Text == "Clear").SendClicked();
        Assert.Null(vm.SignatureBytes);
    });
}
