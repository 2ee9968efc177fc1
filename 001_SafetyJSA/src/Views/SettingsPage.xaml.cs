using SafetyJSA.ViewModels;

namespace SafetyJSA.Views;

public partial class SettingsPage : ContentPage
{
	public SettingsPage()
	{
	 	// Builds the XAML, including its SettingsViewModel binding context and tabView field.
	 	InitializeComponent();
	}
}
