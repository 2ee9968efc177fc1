using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SafetyJSA.Views.Edit
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TrainingContent : ContentView
	{
		#region Constructor

		/// <summary>
		/// Layout comes from the paired XAML, compiled ahead of time.
		/// </summary>
		public TrainingContent()
		{
			// Must run before any named XAML element is accessed.
			InitializeComponent();
		}

		#endregion
	}
}
