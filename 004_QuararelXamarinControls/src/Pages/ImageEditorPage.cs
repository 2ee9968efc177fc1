/*
 * Shows a photo with an optional description box. On Save, the page copies the photo's bytes
 * unchanged to a new .jpg file in the temp folder and reports that path through ImageEditorSave.
 * The description editor binds to the page's own bindable properties, so its text, maximum length
 * and visibility follow the page. Only stream images are saved, and the page neither closes itself
 * nor deletes the file.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Quararel.Xamarin.Pages
{
    /// <summary>
    /// Tells where the edited photo is: a temporary file, which the receiver reads and deletes.
    /// </summary>
    public class ImageEditorSaveEventArgs : EventArgs
    {
        public ImageEditorSaveEventArgs(string location)
        {
            Location = location;
        }

        public string Location { get; }
    }

    /// <summary>
    /// Shows a photo with, optionally, a description to enter; Save writes the photo to a temporary file and raises
    /// ImageEditorSave.
    /// </summary>
    public class ImageEditorPage : ContentPage
    {
        public static readonly BindableProperty ShowDescriptionProperty = BindableProperty.Create(nameof(ShowDescription), typeof(bool), typeof(ImageEditorPage), false);

        /// <summary>
        /// With int.MaxValue as the default, the description has no practical length limit.
        /// </summary>
        public static readonly BindableProperty DescriptionMaxLengthProperty = BindableProperty.Create(nameof(DescriptionMaxLength), typeof(int), typeof(ImageEditorPage), int.MaxValue);

        /// <summary>
        /// Two-way by default, so text typed in the editor flows back to a bound view model.
        /// </summary>
        public static readonly BindableProperty DescriptionProperty = BindableProperty.Create(nameof(Description), typeof(string), typeof(ImageEditorPage), null, BindingMode.TwoWay);

        private readonly Image _Image = new Image { VerticalOptions = LayoutOptions.FillAndExpand };

        public ImageEditorPage()
        {
            var description = new Editor { AutoSize = EditorAutoSizeOption.TextChanges };
            // The binding source is the page itself, not its BindingContext.
            description.SetBinding(Editor.TextProperty, new Binding(nameof(Description), BindingMode.TwoWay, source: this));
            description.SetBinding(InputView.MaxLengthProperty, new Binding(nameof(DescriptionMaxLength), source: this));
            description.SetBinding(IsVisibleProperty, new Binding(nameof(ShowDescription), source: this));

            var save = new Button { Text = "Save" };
            save.Clicked += async (sender, e) => await Save();

            Content = new StackLayout { Children = { _Image, description, save } };
        }

        public event EventHandler<ImageEditorSaveEventArgs> ImageEditorSave;

        public bool ShowDescription { get => (bool)GetValue(ShowDescriptionProperty); set => SetValue(ShowDescriptionProperty, value); }

        public int DescriptionMaxLength { get => (int)GetValue(DescriptionMaxLengthProperty); set => SetValue(DescriptionMaxLengthProperty, value); }

        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }

        /// <summary>
        /// Not bindable: it passes straight to the shown Image, so setting it replaces the photo at
        /// once.
        /// </summary>
        public ImageSource ImageSource { get => _Image.Source; set => _Image.Source = value; }

        private async Task Save()
        {
            // A file, URI or null source gives no file and raises no event.
            if (!(ImageSource is StreamImageSource source))
                return;

            // A fresh GUID name keeps each save from overwriting an earlier file.
            var location = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.jpg");
            // The bytes are copied as they are, so the file keeps the source's own format whatever
            // its extension.
            using (var image = await source.Stream(CancellationToken.None))
            using (var file = File.Create(location))
            {
                await image.CopyToAsync(file);
            }

            // Raised after both streams are disposed, so a handler can read or delete the file at
            // once.
            ImageEditorSave?.Invoke(this, new ImageEditorSaveEventArgs(location));
        }
    }
}
