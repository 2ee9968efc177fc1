using Xamarin.Forms;

namespace Quararel.Xamarin.Models
{
    /// <summary>
    /// One row of a DropDownList: its text, its background colour, and an optional second line.
    /// </summary>
    public class DropDownListItem
    {
        public string Text { get; set; }

        public Color Color { get; set; } = Color.Default;

        /// <summary>
        /// When set, the row shows this under the text.
        /// </summary>
        public string DescriptionText { get; set; }
    }
}
