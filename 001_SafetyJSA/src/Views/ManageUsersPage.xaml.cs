namespace SafetyJSA.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ManageUsersPage : ContentPage
{
    public ManageUsersPage()
    {
        // Also creates the ManageUsersViewModel that the XAML sets as BindingContext.
        InitializeComponent();
    }
}
