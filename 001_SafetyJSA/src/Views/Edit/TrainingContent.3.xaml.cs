namespace SafetyJSA.Views.Edit;

[Microsoft.Maui.Controls.Xaml.XamlCompilation(
    Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class TrainingContent : Microsoft.Maui.Controls.ContentView
{
}
