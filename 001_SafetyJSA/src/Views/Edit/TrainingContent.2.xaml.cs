using Microsoft.Maui.Controls;

namespace SafetyJSA.Views.Edit
{
	public partial class TrainingContent : ContentView
	{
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
	}
}
