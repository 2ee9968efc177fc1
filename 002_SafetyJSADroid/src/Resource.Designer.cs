#pragma warning disable 1591

namespace SafetyJSA.Droid {
	
	
	/// <summary>Maintains globally unique references to application resources.  Provides the same functionality as 'android.R' for Android projects.</summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.93")]
	public partial class Resource {
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
