/*
 * Code-behind whose constructor builds the XAML-defined view, compiled at build time.
 */
namespace SafetyJSA.Views.Edit;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class UsersContent
{
    public UsersContent()
    {
        InitializeComponent();
    }
}
