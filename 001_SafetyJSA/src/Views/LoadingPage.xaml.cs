namespace SafetyJSA.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoadingPage : ContentPage
{
    public LoadingPage()
    {
        // Also creates the LoadingViewModel, which restores the session or goes to login on Appearing.
        InitializeComponent();
    }
}
