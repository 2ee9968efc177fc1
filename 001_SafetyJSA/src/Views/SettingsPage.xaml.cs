using SafetyJSA.ViewModels;

namespace SafetyJSA.Views;

public partial class SettingsPage : ContentPage
{
	public SettingsPage()
	{
	 	// Builds the XAML, including its SettingsViewModel binding context and tabView field.
	 	InitializeComponent();

		// The view model asks for the Download tab (after a switch to offline); show it.
		var viewModel = (SettingsViewModel)BindingContext;
		viewModel.PropertyChanged += (s, e) =>
		{
			if (e.PropertyName == nameof(SettingsViewModel.IsDownloadTabSelected) && viewModel.IsDownloadTabSelected)
				tabView.SelectedIndex = 1;
		};
	}
}
