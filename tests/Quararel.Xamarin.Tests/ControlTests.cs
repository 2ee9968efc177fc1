/*
 * Exercises the Xamarin.Forms date picker, drop-down list and photo picker on the headless
 * platform's main thread, driving them through the same controller interfaces a platform tap would
 * use. Tree, Tap and Until are the shared helpers: they find views in the logical tree, click
 * them, and wait for asynchronous UI changes. The photo test points MEDIA_GALLERY_DIR at a
 * temporary folder of generated JPEGs, which the picker reads as the device gallery. Culture,
 * idiom and that environment variable are process-wide, so each test sets what it relies on.
 */
namespace SafetyJSA.Tests.XamarinForms;

using System.Collections.ObjectModel;
using System.Globalization;
using Quararel.Xamarin.Controls;
using Quararel.Xamarin.Models;
using SkiaSharp;
using Syncfusion.XForms.Pickers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Headless;
using DatePicker = Quararel.Xamarin.Controls.DatePicker;

/// <summary>
/// Jobs 50-52: 004's Xamarin.Forms controls, run on the headless platform's main thread and tapped as a user would.
/// </summary>
public class ControlTests
{
    /// <summary>
    /// Yields the element first and then its logical children depth-first, so First() finds the
    /// outermost or earliest view and Last() finds the last one in document order.
    /// </summary>
    static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

    /// <summary>
    /// Both Button and ImageButton are passed in here, and the cast raises Clicked and runs the
    /// button's command as a user tap would.
    /// </summary>
    static void Tap(Element button) => ((IButtonController)button).SendClicked();

    /// <summary>
    /// Polls up to 500 times, 10 ms apart (about 5 s), then asserts, so a condition that never
    /// holds fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
            await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public Task DatePicker_picks_a_date_and_a_time_and_clears() => HeadlessPlatform.RunAsync(async () =>
    {
        // Under the invariant culture, "d" formats as MM/dd/yyyy and times use AM/PM, which the
        // expected strings below rely on.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // With both values null the text is empty and the clear button is hidden.
        var picker = new DatePicker { Date = null, Time = null, IncludeTime = true };
        var dates = picker.FindByName<SfDatePicker>("SFDatePicker");
        var times = picker.FindByName<SfTimePicker>("SFTimePicker");
        Assert.Equal("", picker.DateAndTimeString);

        // OK on the shown day sets the empty date, then the time dialog opens on the time of day.
        Tap(picker.FindByName<ImageButton>("IconImageButton"));
        // Accepting without changing anything takes the day the dialog shows, so picker.Date
        // becomes dates.Date.
        dates.PressOk();
        Assert.Equal(dates.Date, picker.Date);
        // With IncludeTime set, confirming the date hands over to the time dialog.
        Assert.True(times.IsOpen && !dates.IsOpen);
        times.Time = new TimeSpan(14, 30, 0);
        times.PressOk();
        // For example, 14:30 renders as "02:30 PM", appended after the date and a space.
        Assert.Equal(dates.Date.ToString("MM/dd/yyyy") + " 02:30 PM", picker.DateAndTimeString);
        Assert.True(picker.ShowClearButton);

        // Dropping IncludeTime changes the text at once to the short date alone, even though Time
        // is still set.
        picker.IncludeTime = false;
        Assert.Equal(dates.Date.ToString("d"), picker.DateAndTimeString);
        // Single fails if there is no button labelled "X", or more than one.
        Tap(Tree(picker).OfType<Button>().Single(b => b.Text == "X"));
        Assert.Null(picker.Date);
        Assert.Null(picker.Time);
        Assert.Equal("", picker.DateAndTimeString);
        Assert.False(picker.ShowClearButton);
        await Task.CompletedTask;
    });

    [Fact]
    public Task DropDownList_selects_filters_and_shows_its_disabled_message() => HeadlessPlatform.RunAsync(async () =>
    {
        // Only the second item has a description, so the first renders as a single-line row, which
        // is checked at 175.
        var items = new[] { new DropDownListItem { Text = "Apple" }, new DropDownListItem { Text = "Banana", DescriptionText = "yellow" } };
        var list = new DropDownList { ItemsSource = items, CanFilter = true };
        var selected = new List<object>();
        list.ItemSelected += (s, e) => selected.Add(e.Item);
        var listView = Tree(list).OfType<ListView>().Single();
        var opener = Tree(list).OfType<ImageButton>().Last();

        Tap(opener);
        // The list opens asynchronously, so the test waits for it instead of asserting straight
        // away.
        await Until(() => list.IsListVisible);
        // Row index 1 is "Banana"; the assertions check it is selected, raises ItemSelected
        // exactly once and is shown in the last Entry.
        listView.NotifyRowTapped(1, null);
        Assert.Same(items[1], list.SelectedItem);
        Assert.Equal(new object[] { items[1] }, selected);
        Assert.Equal("Banana", Tree(list).OfType<Entry>().Last().Text);
        await Until(() => !list.IsListVisible);
        // Single-line rows find their label style too.
        Assert.NotNull(((Label)((ViewCell)listView.TemplatedItems[0]).View).Style);

        // In tree order the filter box is the first Entry, and the selected-text box is the last.
        var filter = Tree(list).OfType<Entry>().First();
        // Contains is case-sensitive: "pp" keeps "Apple" and drops "Banana".
        list.FilterCommand = new Command(() => list.ItemsSource = items.Where(i => i.Text.Contains(list.FilterText)).ToList());
        filter.Text = "pp";
        ((IEntryController)filter).SendCompleted();
        Assert.Equal(new[] { items[0] }, listView.ItemsSource.Cast<DropDownListItem>());

        // The disabled message is shown as an alert, which needs a page inside a loaded
        // application, so the list becomes that page's content.
        HeadlessPlatform.LoadApplication(new Application { MainPage = new ContentPage { Content = list } });
        list.ShowDisabledMessage = true;
        list.DisabledMessage = "Choose a site first";
        Tap(opener);
        // While the message is enabled, tapping the opener raises the alert and leaves the list
        // closed.
        await Until(() => HeadlessPlatform.Alerts.LastOrDefault()?.Message == "Choose a site first");
        Assert.False(list.IsListVisible);
    });

    [Fact]
    public Task DropDownList_list_height_follows_rows_count_and_idiom() => HeadlessPlatform.RunAsync(async () =>
    {
        // Three rows of 40 give 120.
        var list = new DropDownList { ItemsSource = new[] { "a", "b", "c" }, RowHeight = 40 };
        Assert.Equal(120, list.CalculatedListHeight);
        // A fixed count of 7 rows gives 7 x 40 = 280, even though only three items exist.
        list.VisibleItemCount = new ItemCount(7);
        Assert.Equal(280, list.CalculatedListHeight);
        list.ItemsSource = Enumerable.Repeat("x", 3);
        // With Auto and a three-item sequence, the height comes out at 200, five rows of 40.
        list.VisibleItemCount = ItemCount.Auto;
        Assert.Equal(200, list.CalculatedListHeight);
        Assert.Equal(18, list.ItemFontSize);

        // The idiom is process-wide, so finally puts Phone back for later tests. On a tablet, new
        // lists default to 80-pixel rows and 28-point text.
        Device.SetIdiom(TargetIdiom.Tablet);
        try
        {
            var tablet = new DropDownList();
            Assert.Equal((80, 28d), (tablet.RowHeight, tablet.ItemFontSize));
        }
        finally
        {
            Device.SetIdiom(TargetIdiom.Phone);
        }
        await Task.CompletedTask;
    });

    /// <summary>
    /// Seed 1 makes the random opaque noise the same on every run; OR-ing 0xFF000000 sets full
    /// alpha on each pixel.
    /// </summary>
    static byte[] Jpeg(int width, int height, byte? exifOrientation = null)
    {
        using var bitmap = new SKBitmap(width, height);
        // A camera photo's detail (here noise): its cropped JPEG runs past 80 KB, as a real one can.
        var random = new Random(1);
        bitmap.Pixels = Enumerable.Range(0, width * height).Select(_ => new SKColor((uint)random.Next() | 0xFF000000)).ToArray();
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        if (exifOrientation == null)
            return jpeg;
        // An APP1 Exif segment holding only the orientation tag, right after the start marker.
        byte[] exif = { 0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8,
            0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, exifOrientation.Value, 0, 0, 0, 0, 0, 0 };
        // The first two bytes are the start marker, so the segment goes between them and the rest
        // of the encoded image.
        return jpeg[..2].Concat(exif).Concat(jpeg[2..]).ToArray();
    }

    static (int, int) Size(byte[] jpeg)
    {
        using var bitmap = SKBitmap.Decode(jpeg);
        return (bitmap.Width, bitmap.Height);
    }

    /// <summary>As an Image loads its source: a stream is asked for, read and disposed.</summary>
    static async Task<(int, int)> Load(ImageSource source)
    {
        // Each call asks the source for a new stream and disposes it, so a second Load succeeds
        // only if the source can produce its stream again.
        using var stream = await ((StreamImageSource)source).Stream(CancellationToken.None);
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);
        return Size(bytes.ToArray());
    }

    [Fact]
    public Task PhotoPicker_adds_and_removes_photos() => HeadlessPlatform.RunAsync(async () =>
    {
        // a.jpg and b.jpg are returned in name order, so a.jpg is always the first photo picked.
        var gallery = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("MEDIA_GALLERY_DIR", gallery);
        File.WriteAllBytes(Path.Combine(gallery, "a.jpg"), Jpeg(1200, 900));
        File.WriteAllBytes(Path.Combine(gallery, "b.jpg"), Jpeg(1200, 900, exifOrientation: 6));

        // One photo, cropped and resized to 600 x 540 without the editor.
        var single = new PhotoPicker { AutoCropSinglePhoto = true };
        await single.UseGalleryCommand.ExecuteAsync();
        Assert.Equal((600, 540), Size(single.ImageBytes));
        // The image loads again, as when its page shows again.
        Assert.Equal((600, 540), await Load(single.ImageSource));
        Assert.Equal((600, 540), await Load(single.ImageSource));
        // The gallery reports no camera support, so the command sets an error message instead of
        // capturing.
        await single.UseCameraCommand.ExecuteAsync();
        Assert.Equal("Permission to camera is not granted or no camera is available", single.ErrorMessage);

        // Several photos: every one is cropped, a photo taken upright (EXIF) stays upright.
        var picker = new PhotoPicker { UseMultiplePhotos = true, ImagesBytes = new ObservableCollection<byte[]>() };
        await picker.UseGalleryCommand.ExecuteAsync();
        // a.jpg gives 600 x 540, while b.jpg, which carries the orientation tag, gives 540 x 600
        // with width and height swapped.
        Assert.Equal(new[] { (600, 540), (540, 600) }, picker.ImagesBytes.Select(Size));
        // Each photo is its JPEG alone, ending at the end-of-image marker.
        Assert.All(picker.ImagesBytes, photo => Assert.Equal(new byte[] { 0xFF, 0xD9 }, photo[^2..]));
        // Yielding gives the UI loop a turn before ImageSources is compared with ImagesBytes.
        await Task.Yield();
        Assert.Equal(2, picker.ImageSources.Count);
        // A thumbnail loads again, as when its cell is recycled on scroll.
        Assert.Equal((540, 600), await Load(picker.ImageSources[1]));
        Assert.Equal((540, 600), await Load(picker.ImageSources[1]));
        // The last FlexLayout in the tree holds the thumbnails.
        Assert.All(Tree(picker).OfType<FlexLayout>().Last().Children, thumbnail => Assert.NotNull(thumbnail.Style));

        // With two photos already held, a limit of 2 makes the gallery command refuse, naming the
        // limit in the message.
        picker.MaxImageCount = 2;
        await picker.UseGalleryCommand.ExecuteAsync();
        Assert.Equal("Maximum number of images (2) already selected.", picker.ErrorMessage);

        // A confirmation that answers false keeps both photos. With the confirmation set to null,
        // the delete goes ahead without asking and removes a.jpg, which leaves b.jpg's 540 x 600
        // photo.
        picker.ConfirmDeletePhotoFunc = () => Task.FromResult(false);
        await picker.DeletePhotoCommand.ExecuteAsync(picker.ImageSources[0]);
        Assert.Equal(2, picker.ImagesBytes.Count);
        picker.ConfirmDeletePhotoFunc = null;
        await picker.DeletePhotoCommand.ExecuteAsync(picker.ImageSources[0]);
        await Task.Yield();
        Assert.Equal((540, 600), Size(Assert.Single(picker.ImagesBytes)));
        Assert.Single(picker.ImageSources);
        Directory.Delete(gallery, true);
    });
}
