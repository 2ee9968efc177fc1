/*
 * Drives the login page's account flows (sign-in, password reset, login assistance and
 * registration) in the whole app running on the headless host, against an in-process server
 * started for each test. Every test starts JsaServerRun first, because it points JSA_API_HOST and
 * JSA_LOGIN_HOST at the server; the app's UI script then runs inside AppHost.Run. Assertions read
 * host.Log, where each dialog appears as a line of the form "alert 'Title': message". The "App"
 * collection runs these tests one at a time, because they share environment variables and static
 * app state.
 */
using System.Text.RegularExpressions;
using JsaServer;
using Microsoft.Maui.Controls;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;

namespace SafetyJSA.Tests.App;

/// <summary>Jobs 3-6 from the login page: Microsoft sign-in, reset password, login assistance, register.</summary>
[Collection("App")]
public class AccountJobTests
{
    /// <summary>
    /// Only valid once the current page is the LoginPage, which is why each test waits for that
    /// first.
    /// </summary>
    static LoginViewModel LoginPageModel() => (LoginViewModel)Shell.Current.CurrentPage.BindingContext;

    /// <summary>
    /// Matches on the button's visible text and throws if no button has that text.
    /// </summary>
    static Button ButtonOf(Page page, string text) => page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == text);

    /// <summary>
    /// Raises Clicked through the MAUI button interface, as a platform tap does.
    /// </summary>
    static void Tap(Button button) => ((Microsoft.Maui.IButton)button).Clicked();

    [Fact]
    public async Task Microsoft_sign_in_opens_the_jsa_list_and_its_token_resumes_the_session_at_start()
    {
        // Disposing the server clears both host variables and deletes its folder.
        await using var server = await JsaServerRun.Start();
        // Both Run calls get this folder, so the second app start finds the session the first one
        // stored.
        var dataDir = Directory.CreateTempSubdirectory("safetyjsa-app-").FullName;
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            // The sign-in browser closed without an answer: the app stays on login and says nothing.
            Environment.SetEnvironmentVariable("JSA_LOGIN_HOST", "http://127.0.0.1:1");
            await LoginPageModel().SsoLoginCommand.ExecuteAsync(null);
            Assert.Contains("sign-in closed", host.Log);
            Assert.DoesNotContain(host.Log, l => l.StartsWith("alert "));
            Environment.SetEnvironmentVariable("JSA_LOGIN_HOST", server.App.Urls.First());

            // The sign-in answers with an error in place of a code (no such user): told so, still on login.
            var me = server.Db.Users.First(u => u.Username == Store.SeedUser);
            me.Deleted = true;
            await LoginPageModel().SsoLoginCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleAlert}': {AppResources.MsgInvalidLogin}", AppHost.LastAlert(host));
            Assert.Equal("//login", SessionSteps.Location);
            me.Deleted = false;

            await LoginPageModel().SsoLoginCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleLoginSuccess}'", AppHost.LastAlert(host));
            await host.Until(() => SessionSteps.Location == "//jsa");
            Assert.Equal(Store.SeedUser, SessionSteps.Variables.UsersLogin);
            Assert.NotNull(SessionSteps.Variables.RefreshToken);
            // Each attempt sends a state of its own.
            var states = host.Log.Where(l => l.StartsWith("sign-in http")).Select(l => Regex.Match(l, "state=(\\w+)").Groups[1].Value);
            Assert.Equal(3, states.Distinct().Count());
        }, dataDir);

        AppHost.Run(async host =>
        {
            // On the second start, the stored token opens //jsa directly, and no alert appears.
            await host.Until(() => SessionSteps.Location == "//jsa");
            Assert.DoesNotContain(host.Log, l => l.StartsWith("alert "));
        }, dataDir);
    }

    [Fact]
    public async Task Reset_password_needs_the_user_name_and_mails_a_new_password()
    {
        await using var server = await JsaServerRun.Start();
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            var login = LoginPageModel();
            // With no user name entered, nothing is sent and the app asks for it.
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.EmailRequiredMsg}",
                await SessionSteps.Alert(host, () => login.ResetPasswordCommand.Execute(null)));

            login.Username = Store.SeedUser;
            // WithoutServer moves JSA_API_HOST to a dead port for this one step only, so the app
            // shows its generic error alert.
            Assert.StartsWith(AppHost.ErrorAlert,
                await host.WithoutServer(() => SessionSteps.Alert(host, () => login.ResetPasswordCommand.Execute(null))));
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.MsgResetPassword}",
                await SessionSteps.Alert(host, () => login.ResetPasswordCommand.Execute(null)));
            // The reset replaces the stored password, and the new one is what gets mailed to the
            // seeded address.
            var password = server.Db.Users.First(u => u.Username == Store.SeedUser).Password;
            Assert.NotEqual(Store.SeedPassword, password);
            Assert.Contains(server.Mails, m => m.Contains($"To: {Store.SeedEmail}") && m.Contains($"New password: {password}"));
        });
    }

    [Fact]
    public async Task Login_assistance_mails_my_credentials_or_writes_to_support_and_closes_to_login()
    {
        await using var server = await JsaServerRun.Start();
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            await LoginPageModel().LoginAssistanceCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is LoginAssistance);
            var page = Shell.Current.CurrentPage;
            var email = page.FindByName<Entry>("EmailEntry");

            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.EmailRequiredMsg}",
                await SessionSteps.Alert(host, () => Tap(page.FindByName<Button>("BtnEmailMyCredentials"))));
            email.Text = Store.SeedEmail;
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.EmailSentMsg}",
                await SessionSteps.Alert(host, () => Tap(page.FindByName<Button>("BtnEmailMyCredentials"))));
            // A successful send clears the email field.
            Assert.Equal("", email.Text);
            Assert.Contains(server.Mails, m => m.Contains($"To: {Store.SeedEmail}") && m.Contains($"Password: {Store.SeedPassword}"));

            Tap(page.FindByName<Button>("BtnEmailSupport"));
            await host.Until(() => host.Log.Any(l => l.StartsWith("email -> ")));
            // The log line has the form "email -> " followed by a folder; [9..] drops that
            // nine-character prefix, and the folder holds the composed message.txt.
            var mail = File.ReadAllText(Path.Combine(host.Log.First(l => l.StartsWith("email -> "))[9..], "message.txt"));
            Assert.Contains("to: support@helpdesk.example", mail);

            // Close leaves login assistance and goes back to //login.
            Tap(ButtonOf(page, AppResources.BtnClose));
            await host.Until(() => SessionSteps.Location == "//login");
        });
    }

    [Fact]
    public async Task Registration_checks_the_form_then_creates_the_account_and_returns_to_login()
    {
        await using var server = await JsaServerRun.Start();
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            await LoginPageModel().CreateAccountCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is RegistrationPage);
            var page = Shell.Current.CurrentPage;
            var register = ButtonOf(page, AppResources.BtnRegister);
            // The page's advertisement control must show the view model's own collection instance,
            // not a copy.
            Assert.Same(((BaseViewModel)page.BindingContext).Advertisements, page.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.Advertisement>().Single().ItemsSource);

            // With the form empty, the first check to fail is the missing first name.
            Assert.StartsWith($"alert '{AppResources.TitleMissingFirstName}'", await SessionSteps.Alert(host, () => Tap(register)));

            // The boxes are filled in visual-tree order: first name, last name, email, email
            // again, company.
            var boxes = page.GetVisualTreeDescendants().OfType<Quararel.Maui.Controls.TextBox>().ToArray();
            // The repeated email differs only in letter case, and registration still succeeds
            // below.
            string[] form = ["Pat", "Lee", "pat@newco.test", "PAT@newco.test", "New Co"];
            for (var i = 0; i < form.Length; i++) boxes[i].Text = form[i];
            Assert.StartsWith($"alert '{AppResources.TitleNotification}': {AppResources.RegisterSuccessMsg}", await SessionSteps.Alert(host, () => Tap(register)));
            await host.Until(() => SessionSteps.Location == "//login");

            // The account is stored under the email from the first box, in that box's casing.
            var user = server.Db.Users.Single(u => u.Email == "pat@newco.test");
            Assert.Equal(("Pat", "Lee", "New Co"), (user.First, user.Last, server.Db.Accounts.Single(a => a.Id == user.AccountId).Company));
            // A newly registered account gets an id of 100000 or higher.
            Assert.True(user.AccountId >= 100000);
        });
    }
}
