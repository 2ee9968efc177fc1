/*
 * Page code-behind whose constructor only builds the interface declared in its markup.
 */
using SafetyJSA.ViewModels;

namespace SafetyJSA.Views
{
    public partial class SelectOfflineJSAsPage
    {
        public SelectOfflineJSAsPage()
        {
            InitializeComponent();
        }
    }
}
