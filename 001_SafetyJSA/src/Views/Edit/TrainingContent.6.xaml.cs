using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views.Edit
{
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TrainingContent : ContentView
{
	/// <summary>
	/// Markup is compiled at build; InitializeComponent loads it on construction.
	/// </summary>
	public TrainingContent()
	{
		this.InitializeComponent();
	}
}
}
