/*
 * A MAUI content page whose layout is defined in XAML.
 */
using Microsoft.Maui.Controls;

namespace SafetyJSA.Views
{
    public partial class ListPage : ContentPage
    {
        public ListPage()
        {
            // Builds the page's XAML controls before the page is used.
            InitializeComponent();
        }
    }
}
