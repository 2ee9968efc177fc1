// Test fixture: starts SafetyJSA on the headless host (as stubs/SafetyJSA.Host does) with a fresh data folder and runs
// a script on the app's UI loop. App tests share static state (Application.Current, Essentials): one at a time.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Headless;
using JsaServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using SafetyJSA.Host;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SQLite;
using SafetyJSA.Services.HtmlToPdf;

namespace SafetyJSA.Tests.App;

[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection;

public static class AppHost
{
    /// Runs script on a new UI thread after the app has started; fails when it takes longer than timeout (default 30 s),
    /// with what the host printed.
    public static void Run(Func<HeadlessHost, Task> script, string dataDir = null, TimeSpan? timeout = null)
    {
        Exception error = null;
        var ui = new Thread(() =>
        {
            var host = new HeadlessHost();
            try
            {
                DependencyService.RegisterSingleton<IHtmlToPdfService>(new ChromiumHtmlToPdfService());
                dataDir ??= Directory.CreateTempSubdirectory("safetyjsa-app-").FullName;
                host.Dispatcher.Run(async () =>
                {
                    host.Start(MauiProgram.CreateMauiApp, dataDir);
                    await script(host);
                    return 0;
                }, timeout ?? TimeSpan.FromSeconds(30));
            }
            catch (TimeoutException e) { error = new TimeoutException($"{e.Message}; the host printed:\n{string.Join("\n", host.Log)}"); }
            catch (Exception e) { error = e; }
        });
        ui.Start();
        ui.Join();
        if (error is not null) ExceptionDispatchInfo.Throw(error);
    }

    /// Starts the server stand-in in-process on a free port, points the app at it, signs the seeded user in
    /// on the login page and runs script on the JSA list with the server's store.
    public static async Task RunLoggedIn(Func<HeadlessHost, Store, Task> script, TimeSpan? timeout = null)
    {
        await using var server = await JsaServerRun.Start();
        Run(async host =>
        {
            await SessionSteps.LogIn(host);
            await script(host, server.App.Services.GetRequiredService<Store>());
        }, timeout: timeout);
    }

    /// Closes the app's shared SQLite connection (SqliteDatabase keeps one per process), so that the next start opens
    /// the database of its own data folder, as a first start does.
    public static void ResetDatabase()
    {
        var connection = typeof(SqliteDatabase).GetField("_Connection", BindingFlags.NonPublic | BindingFlags.Static)!;
        (connection.GetValue(null) as SQLiteAsyncConnection)?.CloseAsync().Wait();
        connection.SetValue(null, null);
    }

    /// The last dialog the app showed ("alert 'Title': message ...").
    public static string LastAlert(HeadlessHost host) => host.Log.Last(l => l.StartsWith("alert "));

    public static readonly string ErrorAlert = $"alert '{AppResources.TitleError}': {AppResources.ErrorOccurredMsg}";

    /// Runs step with the web service on a dead port, as a lost network; returns the last alert it showed, if any.
    public static async Task<string> WithoutServer(this HeadlessHost host, Func<Task> step)
    {
        var (api, seen) = (Environment.GetEnvironmentVariable("JSA_API_HOST"), host.Log.Count);
        Environment.SetEnvironmentVariable("JSA_API_HOST", "http://127.0.0.1:1");
        try { await step(); }
        finally { Environment.SetEnvironmentVariable("JSA_API_HOST", api); }
        return host.Log.Skip(seen).LastOrDefault(l => l.StartsWith("alert "));
    }

    /// Lets the UI loop run until done() holds (Run's timeout ends a wait that never ends).
    public static async Task Until(this HeadlessHost host, Func<bool> done)
    {
        while (!done()) await Task.Delay(20);
    }
}

/// <summary>The server stand-in on a free loopback port in its own data folder; the app's API and sign-in hosts point at it.</summary>
sealed class JsaServerRun : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("jsa-server-").FullName;
    public WebApplication App { get; private set; } = null!;
    public Db Db => App.Services.GetRequiredService<Store>().Db;
    public string[] Mails => Directory.GetFiles(Path.Combine(Dir, "outbox")).Select(File.ReadAllText).ToArray();

    public static async Task<JsaServerRun> Start()
    {
        var run = new JsaServerRun();
        run.App = JsaApp.Create("http://127.0.0.1:0", run.Dir);
        await run.App.StartAsync();
        Environment.SetEnvironmentVariable("JSA_API_HOST", run.App.Urls.First());
        Environment.SetEnvironmentVariable("JSA_LOGIN_HOST", run.App.Urls.First());
        return run;
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("JSA_API_HOST", null);
        Environment.SetEnvironmentVariable("JSA_LOGIN_HOST", null);
        await App.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}
