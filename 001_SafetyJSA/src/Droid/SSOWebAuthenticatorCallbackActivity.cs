/*
 * Receives browser redirects that use the safetyjsa URI scheme, through a view intent filter with
 * the default and browsable categories, and passes them to MAUI's WebAuthenticatorCallbackActivity
 * to finish a pending web authentication.
 */
using Android.App;
using Android.Content.PM;
using Microsoft.Maui.Authentication;

namespace SafetyJSA.Droid
{
    [Activity(Label = "SSOCallback", MainLauncher = false, Exported = true)]
    [IntentFilter(new[] {  Android.Content.Intent.ActionView },
            Categories = new[] {  Android.Content.Intent.CategoryDefault, 
                								Android.Content.Intent.CategoryBrowsable },
            DataScheme = "safetyjsa")]
    public class SSOWebAuthenticatorCallbackActivity
                : WebAuthenticatorCallbackActivity
    {
    }
}
