using Quararel.Xamarin.Templates;
using System.Linq;
using Xamarin.Forms;

namespace Quararel.Xamarin.Controls
{
    public partial class DropDownList : PrimaryControlBase
    {
        private sealed partial class ay
        {
            internal object LoadDataTemplate()
            {
                // Null when no DropDownList is among parentValues; the owner-sourced bindings
                // below then have no source, so font size, max lines and line break mode keep
                // their style or default values.
                var owner = parentValues.OfType<DropDownList>().FirstOrDefault();

                var cell = new ExtendedViewCell();
                // Selected entries use this orange; the components are 0 to 1 fractions, so about
                // (241, 122, 0) in byte terms, fully opaque.
                cell.SetValue(ExtendedViewCell.SelectedBackgroundColorProperty, new Color(0.9450980424880981, 0.47843137383461, 0, 1));

                var grid = new Grid { RowSpacing = 0 };
                grid.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Color"));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The text row takes only the height it needs, and the description row fills
                // whatever height the cell has left.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

                var textLabel = new Label();
                textLabel.SetBinding(Label.TextProperty, new Binding("Text"));
                // Applied before the owner bindings so the bound font size, line count and
                // wrapping take precedence over the style.
                textLabel.Style = FindStyle("DropDownListViewItemLabelStyle");
                textLabel.SetBinding(Label.FontSizeProperty, new Binding("ItemFontSize", source: owner));
                textLabel.SetBinding(Label.MaxLinesProperty, new Binding("ItemMaxLines", source: owner));
                textLabel.SetBinding(Label.LineBreakModeProperty, new Binding("ItemLineBreakMode", source: owner));
                grid.Children.Add(textLabel);

                var descriptionLabel = new Label();
                Grid.SetRow(descriptionLabel, 1);
                descriptionLabel.SetBinding(Label.TextProperty, new Binding("DescriptionText"));
                descriptionLabel.Style = FindStyle("DropDownListViewItemLabelStyle");
                descriptionLabel.SetBinding(Label.FontSizeProperty, new Binding("ItemFontSize", source: owner));
                descriptionLabel.SetBinding(Label.MaxLinesProperty, new Binding("ItemMaxLines", source: owner));
                descriptionLabel.SetBinding(Label.LineBreakModeProperty, new Binding("ItemLineBreakMode", source: owner));
                grid.Children.Add(descriptionLabel);

                cell.View = grid;
                return cell;
            }

            private Style FindStyle(string key)
            {
                // Nearer elements come first, so their resource dictionaries override outer ones;
                // with no match the application resources are used, which throw when the key is
                // missing.
                foreach (var element in parentValues.OfType<VisualElement>())
                {
                    if (element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return (Style)value;
                }
                return (Style)Application.Current.Resources[key];
            }
        }
    }
}
