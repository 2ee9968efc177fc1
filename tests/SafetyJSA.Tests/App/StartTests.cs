/*
 * Checks the headless app's start-up: from an empty data folder the shell first routes to
 * //loading and ends on //login, and a small display given through HEADLESS_DISPLAY makes the app
 * merge the small style dictionary into its resources.
 */
using Microsoft.Maui.Controls;
using SafetyJSA.Views;

namespace SafetyJSA.Tests.App;

[Collection("App")]
public class StartTests
{
    [Fact]
    public void From_an_empty_data_folder_the_app_shows_the_loading_page_and_ends_on_login() => AppHost.Run(async host =>
    {
        await host.Until(() => Shell.Current.CurrentPage is LoginPage);

        Assert.Equal("shell at //loading", host.Log.First(l => l.StartsWith("shell at")));
        Assert.Contains("page LoadingPage", host.Log);
        Assert.Equal("//login", Shell.Current.CurrentState.Location.OriginalString);
    });

    [Fact]
    public void A_small_phone_starts_with_the_small_styles()
    {
        Environment.SetEnvironmentVariable("HEADLESS_DISPLAY", "720x1280@1.75");   // 411 x 731 at its fractional density
        // finally clears the variable even when the run fails, because it is process-wide and
        // later tests expect the default display.
        try
        {
            AppHost.Run(async host =>
            {
                await host.Until(() => Shell.Current.CurrentPage is LoginPage);
                Assert.Contains(DevicesStyleSmall.SharedInstance, Application.Current!.Resources.MergedDictionaries);
            });
        }
        finally { Environment.SetEnvironmentVariable("HEADLESS_DISPLAY", null); }
    }
}
