/*
 * Code-behind for a .NET MAUI page that only loads its XAML-defined layout.
 */
namespace SafetyJSA.Views;

public partial class EditPage : ContentPage
{
 public EditPage()
 {
  InitializeComponent();
 }
}
