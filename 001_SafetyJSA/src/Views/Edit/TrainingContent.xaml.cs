using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Sentry;
using Microsoft.Maui.ApplicationModel;
using SafetyJSA.Controls;

namespace SafetyJSA.Views.Edit;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TrainingContent : ContentView
{
	#region Constructor

	/// <summary>
	/// Reusable section; its layout comes from XAML compiled at build time, not parsed at runtime.
	/// </summary>
	public TrainingContent()
	{
		// Must run first so the named elements from the markup exist before use.
		InitializeComponent();
	}

	#endregion

	private sealed partial class cn
	{
		internal sealed partial class co
		{
			/// <summary>
			/// Public parameterless constructor with an empty body; construction sets no state.
			/// </summary>
			public co() { }
		}
	}

	private sealed partial class cr
	{
	}
}
