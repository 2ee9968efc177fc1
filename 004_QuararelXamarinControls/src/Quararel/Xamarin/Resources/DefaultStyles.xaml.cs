using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quararel.Xamarin.Resources
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DefaultStyles : ResourceDictionary
    {
        /// <summary>
        /// Created once at type initialization; every access returns this same dictionary.
        /// </summary>
        public static DefaultStyles SharedInstance { get; } = new DefaultStyles();

        /// <summary>
        /// Loads the styles of Resources/DefaultStyles.xaml; without it the dictionary stays empty.
        /// </summary>
        public DefaultStyles()
        {
            InitializeComponent();
        }
    }
}
