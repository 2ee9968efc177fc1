// Stands in for Platforms/Android/HtmlToPdfService (an off-screen Android WebView printed to PDF):
// Debian's chromium in headless print-to-pdf mode.
using System.Diagnostics;
using SafetyJSA.Services.HtmlToPdf;

namespace SafetyJSA.Host;

/// Writes options.Html to a temporary file, prints it to options.PdfFilePath and sets options.Status
/// (Completed, or Failed when chromium is missing, fails or takes over a minute).
public sealed class ChromiumHtmlToPdfService : IHtmlToPdfService
{
    public async Task<HtmlToPdfResult> Convert(HtmlToPdfOptions options)
    {
        options.Status = HtmlToPdfResult.Unknown;
        var work = Directory.CreateTempSubdirectory("htmltopdf-");
        Process? chromium = null;
        try
        {
            var html = Path.Combine(work.FullName, "report.html");
            // A4 without margins, as the Android printer.
            await File.WriteAllTextAsync(html, "<style>@page{size:A4;margin:0}</style>" + options.Html);
            var start = new ProcessStartInfo("/usr/bin/chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", $"--user-data-dir={Path.Combine(work.FullName, "profile")}",
                "--no-pdf-header-footer", $"--print-to-pdf={options.PdfFilePath}", new Uri(html).AbsoluteUri })
                start.ArgumentList.Add(arg);
            chromium = Process.Start(start)!;
            var output = Task.WhenAll(chromium.StandardOutput.ReadToEndAsync(), chromium.StandardError.ReadToEndAsync());
            await chromium.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
            await output;
            options.Status = chromium.ExitCode == 0 && File.Exists(options.PdfFilePath) ? HtmlToPdfResult.Completed : HtmlToPdfResult.Failed;
        }
        catch (Exception)
        {
            if (chromium is { HasExited: false }) chromium.Kill(true);
            options.Status = HtmlToPdfResult.Failed;
        }
        finally
        {
            chromium?.Dispose();
            work.Delete(true);
        }
        Console.WriteLine($"[host] pdf {options.PdfFilePath} -> {options.Status}");
        return options.Status;
    }
}
