using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Headless;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace SafetyJSA.Tests.Library;

/// <summary>
/// A bare app (a Shell with one page) on the headless host, for library code that needs a window:
/// page events, dialogs, navigation, the Essentials stand-ins. Tests use the MauiUi collection.
/// </summary>
public static class LibraryHost
{
    sealed class BareApp : Application
    {
        protected override Window CreateWindow(IActivationState activationState) => new(new Shell { Items = { new ShellContent { Content = new ContentPage() } } });
    }

    public static void Run(Func<HeadlessHost, INavigation, Task> script)
    {
        Exception error = null;
        var ui = new Thread(() =>
        {
            try
            {
                var host = new HeadlessHost();
                host.Dispatcher.Run(async () =>
                {
                    host.Start(() => MauiApp.CreateBuilder().UseMauiApp<BareApp>().Build(), Directory.CreateTempSubdirectory("quararel-").FullName);
                    await script(host, host.Window.Page!.Navigation);
                    return 0;
                }, TimeSpan.FromSeconds(30));
            }
            catch (Exception e) { error = e; }
        });
        ui.Start();
        ui.Join();
        if (error != null) ExceptionDispatchInfo.Throw(error);
    }

    public static async Task Until(Func<bool> done)
    {
        while (!done()) await Task.Delay(20);
    }

    /// <summary>
    /// A loopback web method that answers every POST with status and body, and keeps each form it got.
    /// </summary>
    public sealed class WebMethod : IDisposable
    {
        readonly HttpListener _Listener = new();
        public List<string> Forms { get; } = new();
        public string Url { get; }

        public WebMethod(HttpStatusCode status, string body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/Service.asmx/Method";
            _Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _Listener.Start();
            _ = Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    var context = await _Listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var form = await reader.ReadToEndAsync();
                        lock (Forms) Forms.Add(form);
                    }
                    context.Response.StatusCode = (int)status;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        /// <summary>The envelope an ASMX method wraps its string reply in.</summary>
        public static string Asmx(string payload) =>
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">{WebUtility.HtmlEncode(payload)}</string>";

        public void Dispose() => _Listener.Close();
    }
}
