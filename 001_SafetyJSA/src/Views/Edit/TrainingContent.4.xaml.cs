using SafetyJSA.Common.Models;
using SafetyJSA.Common.Services;
using SafetyJSA.Views.Common;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views.Edit;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TrainingContent : ContentView
{
	/// <summary>
	/// Reusable section; its layout comes from XAML compiled at build time, not parsed at runtime.
	/// </summary>
	public TrainingContent()
	{
		// Must run first so the named elements from the markup exist before use.
		InitializeComponent();

	}

	private sealed partial class cr
	{
	}
}
