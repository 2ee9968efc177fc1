namespace SafetyJSA.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        // Also creates the LoginViewModel that the XAML sets as BindingContext.
        InitializeComponent();
    }
}
