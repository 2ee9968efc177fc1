/*
 * Code-behind for a MAUI page whose layout is defined in compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddEditTasksPage : ContentPage
    {
        public AddEditTasksPage()
        {
            // Builds the XAML-declared controls before anything touches them.
            InitializeComponent();
        }
    }
}
