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
        await using var server = await JsaServerRun.Start();
        // The seeded user already uses another phone, so this one is a new device.
        server.Db.Users.First(u => u.Username == Store.SeedUser).Uuid = "another-phone";
        AppHost.Run(async host =>
        {
            await host.Until(() => Shell.Current.CurrentPage is LoginPage);
            var login = (LoginViewModel)Shell.Current.CurrentPage.BindingContext;
            async Task<string> Login()
            {
                await login.LoginCommand.ExecuteAsync(null);
                return host.Log.Last(l => l.StartsWith("alert "));
            }

            Assert.StartsWith($"alert '{AppResources.TitleUsername}'", await Login());
            (login.Username, login.Password) = (Store.SeedUser, "wrong");
            Assert.StartsWith($"alert '{AppResources.TitleInvalid}': {AppResources.MsgInvalidUserNamePassword}", await Login());

            login.Password = Store.SeedPassword;
            Assert.StartsWith($"alert '{AppResources.TitleAccessCodeRequired}'", await Login());
            Assert.True(login.IsAccessCodeShown);
            Assert.StartsWith($"alert '{AppResources.TitleAccessCode}'", await Login());

            var mail = server.Mails.Single();
            login.AccessCode = Regex.Match(mail, "access code (\\d+)").Groups[1].Value;
            Assert.StartsWith($"alert '{AppResources.TitleLoginSuccess}'", await Login());
            Assert.Equal("Dana Miller", login.LoggedInAsName);
            await host.Until(() => Shell.Current.CurrentState.Location.OriginalString == "//jsa");
        });
    }
}
