/*
 * Shows an alert with one dismiss button over the running application's main page and returns the
 * page's task for it.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Quararel.Xamarin.Services
{
    /// <summary>
    /// Shows dialogs over the application's main page.
    /// </summary>
    public class DialogService
    {
        public Task DisplayAlert(string title, string message, string cancel)
        {
            // A missing application and a missing main page both end in this exception.
            var page = Application.Current?.MainPage ?? throw new InvalidOperationException("There is no page to show a dialog on.");

            return page.DisplayAlert(title, message, cancel);
        }
    }
}
