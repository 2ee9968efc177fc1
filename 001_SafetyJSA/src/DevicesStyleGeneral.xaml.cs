/*
 * Defines a compiled XAML resource dictionary and keeps one shared instance of it.
 */
namespace SafetyJSA {
    
    
    [Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    public partial class DevicesStyleGeneral : Microsoft.Maui.Controls.ResourceDictionary {
        
        public DevicesStyleGeneral() {
            // Loads the entries declared in the matching XAML; without this call the dictionary
            // stays empty.
            InitializeComponent();
        }
        
        /// <summary>
        /// Built once on first use of the class, so every caller gets the same dictionary object.
        /// </summary>
        public static DevicesStyleGeneral SharedInstance { get; } = new DevicesStyleGeneral();
    }
}
