// Test fixture: starts SafetyJSA on the headless host (as stubs/SafetyJSA.Host does) with a fresh data folder and runs
// a script on the app's UI loop. App tests share static state (Application.Current, Essentials): one at a time.
using System.Runtime.ExceptionServices;
using Headless;
using Microsoft.Maui.Controls;
using SafetyJSA.Host;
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

    /// Lets the UI loop run until done() holds (Run's timeout ends a wait that never ends).
    public static async Task Until(this HeadlessHost host, Func<bool> done)
    {
        while (!done()) await Task.Delay(20);
    }
}
