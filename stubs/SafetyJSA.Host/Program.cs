// Stands in for launching SafetyJSA on an Android device: registers this host's PDF printer, starts the app on the
// headless host and runs until stopped (Ctrl+C). Argument: the app's data folder (default: <temp>/SafetyJSA.Host).
using Headless;
using Microsoft.Maui.Controls;
using SafetyJSA;
using SafetyJSA.Host;
using SafetyJSA.Services.HtmlToPdf;

var dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "SafetyJSA.Host");
DependencyService.RegisterSingleton<IHtmlToPdfService>(new ChromiumHtmlToPdfService());
var host = new HeadlessHost();
var stopped = new TaskCompletionSource<int>();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(0); };
host.Print($"data folder {Path.GetFullPath(dataDir)}; Ctrl+C stops");
var code = host.Dispatcher.Run(async () =>
{
    host.Start(MauiProgram.CreateMauiApp, dataDir);
    return await stopped.Task;
}, Timeout.InfiniteTimeSpan);
host.Print("stopped");
return code;
