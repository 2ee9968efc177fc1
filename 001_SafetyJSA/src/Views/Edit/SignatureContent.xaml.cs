namespace SafetyJSA.Views.Edit;

[global::Microsoft.Maui.Controls.Xaml.XamlCompilation(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class SignatureContent : global::Microsoft.Maui.Controls.ContentView {
	/// <summary>
	/// Creates a new instance of the <see cref="SignatureContent"/> class.
	/// </summary>
	public SignatureContent() {
		// Builds the XAML rows; each row's tap reaches this view's BindingContext, since rows bind
		// to one signature.
		this.InitializeComponent();
	}
}
