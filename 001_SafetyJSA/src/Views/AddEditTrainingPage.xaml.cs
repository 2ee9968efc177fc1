/*
 * Code-behind for the training edit page; its constructor only loads the compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
namespace SafetyJSA.Views;
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AddEditTrainingPage : ContentPage
{
    public AddEditTrainingPage()
    {
        InitializeComponent();
    }
}
