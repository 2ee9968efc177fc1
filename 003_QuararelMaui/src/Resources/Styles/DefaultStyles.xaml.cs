/*
 * A XAML-compiled style dictionary that exposes one static shared instance, created when the type
 * initializes.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;


namespace Quararel.Maui.Resources
    {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultStyles : ResourceDictionary
        {
        public static DefaultStyles SharedInstance { get; } = new DefaultStyles();
        public DefaultStyles()
            {

            // Loads the compiled XAML resources into this dictionary.
            InitializeComponent();
            }
        }
    }
