using Xamarin.Forms;

namespace Quararel.Xamarin.Templates
{
    /// <summary>
    /// A ViewCell that gives its row a background colour while selected; the platform's cell renderer paints it.
    /// </summary>
    public class ExtendedViewCell : ViewCell
    {
        public static readonly BindableProperty SelectedBackgroundColorProperty =
            BindableProperty.Create("SelectedBackgroundColor", typeof(Color), typeof(ExtendedViewCell), Color.Default);
    }
}
