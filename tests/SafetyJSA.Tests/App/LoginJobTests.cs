/*
 * Runs the app's login view model in-process against a local JSA server and checks the alert each
 * login attempt produces. Each test starts the server, edits its in-memory database to set up a
 * case, then runs the app host and calls LoginCommand again and again. After each call it reads
 * the last alert the host recorded. The first test walks the checks in order: a missing username,
 * a wrong password, an unknown device that needs an access code, then a correct code. The second
 * covers no connection, a held account and two kinds of expired account.
 */
using System.Text.RegularExpressions;
using JsaServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;

namespace SafetyJSA.Tests.App;

/// <summary>The login job through LoginViewModel, against the server stand-in started in-process (JSA_API_HOST).</summary>
[Collection("App")]
public class LoginJobTests
{
    [Fact]
    public async Task Login_checks_the_fields_the_password_and_a_new_device_before_it_signs_in()
    {
        // `await using` disposes the server when the test method ends.
        await using var server = await JsaServerRun.Start();
        // The seeded user already uses another phone, so this one is a new device.
        server.Db.Users.First(u => u.Username == Store.SeedUser).Uuid = "another-phone";
        AppHost.Run(async host =>
        {
            // Waits for the Shell to reach the login page before its BindingContext is cast, so
            // the view model read is the login page's own.
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            var login = (LoginViewModel)Shell.Current.CurrentPage.BindingContext;
            // Local helper that runs the command to its end and returns the host's latest alert
            // text, so each assertion checks the outcome of one attempt.
            async Task<string> Login()
            {
                await login.LoginCommand.ExecuteAsync(null);
                return AppHost.LastAlert(host);
            }

            // Both fields start empty, so the first check to fail is the username.
            Assert.StartsWith($"alert '{AppResources.TitleUsername}'", await Login());
            (login.Username, login.Password) = (Store.SeedUser, "wrong");
            Assert.StartsWith($"alert '{AppResources.TitleInvalid}': {AppResources.MsgInvalidUserNamePassword}", await Login());

            login.Password = Store.SeedPassword;
            // The right password on a device the user doesn't already use doesn't sign in: it asks
            // for an access code and shows the code field.
            Assert.StartsWith($"alert '{AppResources.TitleAccessCodeRequired}'", await Login());
            Assert.True(login.IsAccessCodeShown);
            // Pressing again with the code field still empty gives the access-code alert instead
            // of a sign-in.
            Assert.StartsWith($"alert '{AppResources.TitleAccessCode}'", await Login());

            // Single also asserts that the server sent exactly one mail by now; the regex takes
            // the digits that follow "access code" in it.
            var mail = server.Mails.Single();
            login.AccessCode = Regex.Match(mail, "access code (\\d+)").Groups[1].Value;
            Assert.StartsWith($"alert '{AppResources.TitleLoginSuccess}'", await Login());
            Assert.Equal("Dana Miller", login.LoggedInAsName);
            Assert.False(login.IsLoginShown);
            // A successful login moves the Shell to the JSA route; Until polls until it gets
            // there.
            await host.Until(() => Shell.Current.CurrentState.Location.OriginalString == "//jsa");
        });
    }

    [Fact]
    public async Task A_held_or_expired_account_is_told_so_and_stays_on_the_login_page()
    {
        await using var server = await JsaServerRun.Start();
        // The account row is kept so later steps change its status and expiry in place between
        // attempts on the same running server.
        var account = server.Db.Accounts.Single(a => a.Id == 1);
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            var login = (LoginViewModel)Shell.Current.CurrentPage.BindingContext;
            (login.Username, login.Password) = (Store.SeedUser, Store.SeedPassword);
            async Task<string> Login()
            {
                await login.LoginCommand.ExecuteAsync(null);
                return AppHost.LastAlert(host);
            }

            // No connection: told so, as a held or expired account is.
            Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(Login));
            account.Status = "H";
            Assert.StartsWith($"alert '{AppResources.TitleAccountOnHold}': {AppResources.MsgAccountOnHold}", await Login());
            (account.Status, account.Expires) = ("A", DateTime.Today.AddDays(-1));
            Assert.StartsWith($"alert '{AppResources.TitleExpiredAccount}': {AppResources.MsgExpiredAccount}", await Login());
            // A free (registered) account that ran out is told how to subscribe.
            server.Db.Accounts.Add(new Account { Id = 100000, Expires = DateTime.Today.AddDays(-1) });
            // Pointing the user at the new account 100000 makes the next login read that account
            // instead of account 1.
            server.Db.Users.First(u => u.Username == Store.SeedUser).AccountId = 100000;
            Assert.StartsWith($"alert '{AppResources.TitleExpiredAccount}': {AppResources.MsgExpired}:", await Login());
            // After all these refusals the session is still on the login route.
            Assert.Equal("//login", SessionSteps.Location);
        });
    }
}
