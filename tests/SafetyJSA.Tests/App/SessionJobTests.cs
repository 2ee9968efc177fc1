/*
 * Drives the app headlessly, as a user would, through session and account flows against a freshly
 * started test server: resuming a saved session, logging out, an expired session, going offline
 * and back, photo preferences and deleting the account. SessionSteps holds the shared user
 * actions; each dialog the app shows is read back from host.Log as a line starting with "alert ".
 * Some tests call AppHost.Run several times over one data folder, so what one run saves is what
 * the next run starts from. Between runs the tests change the server's store (a user's Uuid, the
 * session list) or the JSA_API_HOST variable, then check the next start's dialog and the Auth
 * value. Answers to confirmation dialogs are queued on host.Alerts before the command that asks.
 */
using Headless;
using JsaServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;
using SafetyJSA.Views.Settings;
using Splat;

namespace SafetyJSA.Tests.App;

/// <summary>What the session and account job tests do as the user: log in, open the Account tab, wait for a dialog.</summary>
static class SessionSteps
{
    /// <summary>
    /// The shell's current route as a string, such as "//jsa" or "//login", which the tests compare
    /// to learn where navigation ended.
    /// </summary>
    public static string Location => Shell.Current.CurrentState.Location.OriginalString;
    /// <summary>
    /// Resolved from Splat on each read, so it returns the variables service of whichever app run
    /// is current; the ! asserts that the service is registered.
    /// </summary>
    public static IVariables Variables => Locator.Current.GetService<IVariables>()!;

    /// Logs the seeded user in on the login page and waits for the JSA list.
    public static async Task LogIn(HeadlessHost host)
    {
        // Waits for the login page first, because a fresh start can show the loading page before
        // it routes to login.
        await host.Until(() => Shell.Current.CurrentPage is LoginPage);
        var login = (LoginViewModel)Shell.Current.CurrentPage.BindingContext;
        (login.Username, login.Password) = (Store.SeedUser, Store.SeedPassword);
        // Executes the command directly instead of tapping a button; awaiting it lets the login
        // request finish before the wait for the route begins.
        await login.LoginCommand.ExecuteAsync(null);
        // Login counts as done only once the shell reaches //jsa, the JSA list.
        await host.Until(() => Location == "//jsa");
    }

    /// Opens Settings from the menu; the Account tab's view model.
    public static async Task<LoginViewModel> AccountTab(HeadlessHost host)
    {
        await Shell.Current.GoToAsync(Constants.SettingsPageRoute);
        await host.Until(() => Shell.Current.CurrentPage is SettingsPage);
        // The Account tab's content is found in the Settings page's visual tree, and Single fails
        // the test if it is missing or appears twice. It is bound to a LoginViewModel, the same
        // type the login page uses.
        return (LoginViewModel)Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<LoginContent>().Single().BindingContext;
    }

    /// Does what the user does and returns the next dialog shown ("alert 'Title': message ...").
    public static async Task<string> Alert(HeadlessHost host, Action act)
    {
        // Counts only dialog lines, because the log also holds page and shell lines.
        int Count() => host.Log.Count(l => l.StartsWith("alert "));
        // Taking the count before act fixes the index of the next dialog: if three dialogs are
        // already logged, the new one is at index 3.
        var before = Count();
        act();
        // Waits for at least one more dialog; if act shows several, only the first one after
        // before is returned.
        await host.Until(() => Count() > before);
        return host.Log.Where(l => l.StartsWith("alert ")).ElementAt(before);
    }
}

/// <summary>Jobs 1, 7, 8, 9 and 10: resume a session, log out (also on 401), delete the account, photo settings, online/offline.</summary>
[Collection("App")]
public class SessionJobTests
{
    [Fact]
    public async Task A_saved_session_resumes_at_start_until_the_account_is_bound_to_another_device()
    {
        // await using stops this test's server when the test ends, including when an assert fails.
        await using var server = await JsaServerRun.Start();
        // All three runs below share this folder, which is what lets the second run resume the
        // session that the first run saved.
        var dataDir = Directory.CreateTempSubdirectory("safetyjsa-app-").FullName;
        // The first run only logs in, which leaves a saved session in dataDir.
        AppHost.Run(host => SessionSteps.LogIn(host), dataDir);

        AppHost.Run(async host =>
        {
            await host.Until(() => SessionSteps.Location == "//jsa");
            // The absence of a LoginPage line in the log shows that the run reached the list
            // without asking for credentials.
            Assert.DoesNotContain("page LoginPage", host.Log);
            Assert.False(SessionSteps.Variables.IsFreeAccount);
            var menu = await Locator.Current.GetService<IMenuItemDatabase>()!.GetAllMenuItems();
            // A paid account's menu, loaded from the menu database, with its actions in this
            // order.
            Assert.Equal(["jsa", "manageusers", "docs", "settings"], menu.Select(m => m.Action));
            Assert.Contains(Shell.Current.Items, i => i.Title == AppResources.MenuManageUsers);
        }, dataDir);

        // Offline at start: the check cannot be made, which is said, and the session is kept.
        Environment.SetEnvironmentVariable("JSA_API_HOST", "http://127.0.0.1:1");
        // The test expects nothing to answer on port 1 of the loopback address, so the start-up
        // account check cannot reach a server.
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            Assert.Contains(host.Log, l => l.StartsWith("alert 'Alert': Unable to verify your account. Please ensure your device is online."));
            // Auth is 1 here and 0 in the next run; that difference is what tells a kept session
            // from a cleared one.
            Assert.Equal(1, SessionSteps.Variables.Auth);
        }, dataDir);
        // Points the app back at the running server. Environment variables are process-wide, so
        // leaving the dead address would also break later runs.
        Environment.SetEnvironmentVariable("JSA_API_HOST", server.App.Urls.First());

        // Binding the server's user to another device id makes the next start's check report that
        // device and clear the session.
        server.Db.Users.First(u => u.Username == Store.SeedUser).Uuid = "another-phone";
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            Assert.Contains(host.Log, l => l.StartsWith("alert 'Alert': Your account has been used on another device"));
            Assert.Equal(0, SessionSteps.Variables.Auth);
            // IsLoginShown being true means the credential form is offered again.
            Assert.True(((LoginViewModel)Shell.Current.CurrentPage.BindingContext).IsLoginShown);
        }, dataDir);
    }

    [Fact]
    public async Task Logout_from_the_account_tab_and_a_session_expired_by_the_next_start_both_end_on_login()
    {
        await using var server = await JsaServerRun.Start();
        // As in the test above, one folder carries the session from the first run into the second.
        var dataDir = Directory.CreateTempSubdirectory("safetyjsa-app-").FullName;
        AppHost.Run(async host =>
        {
            await SessionSteps.LogIn(host);
            var account = await SessionSteps.AccountTab(host);
            // Alert wraps the logout command so the notification it shows is caught by its
            // position in the log.
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.MsgLogout}",
                await SessionSteps.Alert(host, () => account.LogoutCommand.Execute(null)));
            await host.Until(() => SessionSteps.Location == "//login");
            Assert.True(((LoginViewModel)Shell.Current.CurrentPage.BindingContext).IsLoginShown);
            // Logout clears Auth to 0 and UsersLogin to null.
            Assert.Equal(0, SessionSteps.Variables.Auth);
            Assert.Null(SessionSteps.Variables.UsersLogin);
            // Logs in again so that the next run starts with a saved session for the server to
            // reject.
            await SessionSteps.LogIn(host);
        }, dataDir);

        // Clearing the server's sessions makes the saved session unknown, so the next start's
        // requests are answered with 401.
        server.Db.Sessions.Clear();
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            // The exact log line, including the OK button that the headless host pressed.
            Assert.Contains("alert 'Unauthorized': Your session has expired. Please log back in. [|OK] -> OK", host.Log);
            Assert.Equal(0, SessionSteps.Variables.Auth);
            await Task.Delay(500);   // the start-up job ends after the 401 (its menu request failed) without an error
        }, dataDir);
    }

    [Fact]
    public async Task The_account_tab_switches_offline_and_back_and_keeps_the_photo_settings()
    {
        await using var server = await JsaServerRun.Start();
        AppHost.Run(async host =>
        {
            await SessionSteps.LogIn(host);
            var account = await SessionSteps.AccountTab(host);
            // Holds the current data provider; its type shows the mode, RestService when online
            // and SqliteDatabase when offline.
            var providers = Locator.Current.GetService<IDataProviderObservable>()!;

            // The Cancel answer is queued before the command, so it is used for the command's
            // confirmation dialog; after cancelling, the app stays online with the REST provider.
            host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
            await account.OnlineOfflineCommand.ExecuteAsync(null);
            Assert.Equal("online", SessionSteps.Variables.OnlineStatus);
            Assert.IsType<RestService>(providers.CurrentDataProvider);

            // Answering Go offline switches the mode; the test then waits for the alert about
            // downloading the offline databases.
            host.Alerts.Answers.Enqueue(AppResources.BtnGoOffline);
            await account.OnlineOfflineCommand.ExecuteAsync(null);
            await host.Until(() => host.Log.Any(l => l.StartsWith($"alert '{AppResources.TitleAlert}': {AppResources.TitleDownloadOfflineDatabases}")));
            Assert.Equal("offline", SessionSteps.Variables.OnlineStatus);
            Assert.IsType<SqliteDatabase>(providers.CurrentDataProvider);
            Assert.Equal(AppResources.BtnOffline, account.OnlineOfflineText);
            // After going offline the Settings page's tab view is expected to be on index 1.
            Assert.Equal(1, Shell.Current.CurrentPage.FindByName<Syncfusion.Maui.TabView.SfTabView>("tabView").SelectedIndex);

            // Back online with no answer queued; the provider, the status and the button text all
            // return to their online values.
            await account.OnlineOfflineCommand.ExecuteAsync(null);
            Assert.Equal("online", SessionSteps.Variables.OnlineStatus);
            Assert.IsType<RestService>(providers.CurrentDataProvider);
            Assert.Equal(AppResources.BtnOnline, account.OnlineOfflineText);

            (account.AutoCropPhotos, account.EditDescriptionAfterAutoCrop) = (true, true);
            // Setting the two properties is expected to write them straight to Preferences, under
            // the IVariables property names.
            Assert.True(Preferences.Get(nameof(IVariables.AutoCropPhotos), false));
            Assert.True(Preferences.Get(nameof(IVariables.EditDescriptionAfterAutoCrop), false));
        });
    }

    [Fact]
    public async Task Deleting_my_account_asks_first_then_removes_it_on_the_server()
    {
        await using var server = await JsaServerRun.Start();
        // Keeps the server's own user object, so its Deleted flag can be read after the app has
        // acted.
        var me = server.Db.Users.First(u => u.Username == Store.SeedUser);
        AppHost.Run(async host =>
        {
            await SessionSteps.LogIn(host);
            var account = await SessionSteps.AccountTab(host);

            // Cancel first: the account must still exist afterwards.
            host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
            await account.DeleteAccountCommand.ExecuteAsync(null);
            Assert.False(me.Deleted);

            host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
            await account.DeleteAccountCommand.ExecuteAsync(null);
            // The last two dialogs: the deletion notice, then the logout notice.
            var alerts = host.Log.Where(l => l.StartsWith("alert ")).TakeLast(2).ToArray();
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.MsgSuccessDeleteAccount}", alerts[0]);
            Assert.True(me.Deleted);
            // The session ends as a logout does.
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.MsgLogout}", alerts[1]);
            await host.Until(() => SessionSteps.Location == "//login");
            // Auth back to 0 shows the session was cleared as on an ordinary logout.
            Assert.Equal(0, SessionSteps.Variables.Auth);
        });
    }
}
