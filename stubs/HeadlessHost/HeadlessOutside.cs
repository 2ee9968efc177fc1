// Stands in for what the app hands to other Android apps: the browser (Launcher, Browser), the mail app (Email),
// the share sheet (Share), the sign-in browser (WebAuthenticator) and the camera/gallery (MediaPicker).
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Media;

namespace Headless;

/// Opened URLs are printed. Mails and shares are written to outbox/NNN-email|share/ in the data folder (message.txt
/// plus copies of the files). WebAuthenticator fetches the sign-in URL and follows its redirects to the app's callback
/// URL. MediaPicker returns the image file named by HEADLESS_PHOTO (unset: the user cancels).
public static class HeadlessOutside
{
    internal static void Install(HeadlessHost host)
    {
        HeadlessEssentials.Set(typeof(Launcher), "SetDefault", new LauncherStub(host));
        HeadlessEssentials.Set(typeof(Browser), "SetDefault", new BrowserStub(host));
        HeadlessEssentials.Set(typeof(Email), "SetDefault", new EmailStub(host));
        HeadlessEssentials.Set(typeof(Share), "SetDefault", new ShareStub(host));
        HeadlessEssentials.Set(typeof(WebAuthenticator), "SetDefault", new WebAuthenticatorStub(host));
        HeadlessEssentials.Set(typeof(MediaPicker), "SetDefault", new MediaPickerStub(host));
    }

    static Task Outbox(HeadlessHost host, string kind, string message, IEnumerable<string> files)
    {
        var root = Directory.CreateDirectory(Path.Combine(host.DataDir, "outbox"));
        var dir = root.CreateSubdirectory($"{root.GetDirectories().Length + 1:000}-{kind}").FullName;
        File.WriteAllText(Path.Combine(dir, "message.txt"), message);
        foreach (var f in files) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        host.Print($"{kind} -> {dir}");
        return Task.CompletedTask;
    }

    sealed class LauncherStub(HeadlessHost host) : ILauncher
    {
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { host.Print($"open {uri}"); return Task.FromResult(true); }
        public Task<bool> OpenAsync(OpenFileRequest request) { host.Print($"open {request.File!.FullPath}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    sealed class BrowserStub(HeadlessHost host) : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) { host.Print($"browser {uri}"); return Task.FromResult(true); }
    }

    sealed class EmailStub(HeadlessHost host) : IEmail
    {
        public bool IsComposeSupported => true;
        public Task ComposeAsync(EmailMessage? m) => Outbox(host, "email",
            $"to: {string.Join(", ", m?.To ?? [])}\ncc: {string.Join(", ", m?.Cc ?? [])}\nbcc: {string.Join(", ", m?.Bcc ?? [])}\n" +
            $"subject: {m?.Subject}\n\n{m?.Body}\n", m?.Attachments?.Select(a => a.FullPath) ?? []);
    }

    sealed class ShareStub(HeadlessHost host) : IShare
    {
        public Task RequestAsync(ShareTextRequest r) => Outbox(host, "share", $"title: {r.Title}\nsubject: {r.Subject}\n\n{r.Text}\n{r.Uri}\n", []);
        public Task RequestAsync(ShareFileRequest r) => Outbox(host, "share", $"title: {r.Title}\n", [r.File!.FullPath]);
        public Task RequestAsync(ShareMultipleFilesRequest r) => Outbox(host, "share", $"title: {r.Title}\n", r.Files!.Select(f => f.FullPath));
    }

    /// The browser the user signs in with: it follows the sign-in page's redirects until one comes back to the app
    /// (the callback URL's scheme, as the app's intent filter); its query is the result. No redirect: the user closes it.
    sealed class WebAuthenticatorStub(HeadlessHost host) : IWebAuthenticator
    {
        public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options) => AuthenticateAsync(options, default);
        public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken token)
        {
            host.Print($"sign-in {options.Url}");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var url = options.Url!;
            try
            {
                for (var i = 0; i < 10; i++)
                {
                    using var response = await http.GetAsync(url, token);
                    if (response.Headers.Location is not { } next) break;
                    url = new Uri(url, next);
                    if (url.Scheme != options.CallbackUrl!.Scheme) continue;
                    host.Print($"sign-in -> {url}");
                    return new WebAuthenticatorResult(url);
                }
            }
            catch (HttpRequestException e) { host.Print($"sign-in failed: {e.Message}"); }
            host.Print("sign-in closed");
            throw new TaskCanceledException();
        }
    }

    sealed class MediaPickerStub(HeadlessHost host) : IMediaPicker
    {
        public bool IsCaptureSupported => true;
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Photo("pick photo");
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Photo("take photo");
        public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
            await Photo("pick photos") is { } f ? [f] : [];
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);

        Task<FileResult?> Photo(string what)
        {
            var path = Environment.GetEnvironmentVariable("HEADLESS_PHOTO");
            host.Print($"{what} -> {path ?? "cancelled"}");
            return Task.FromResult(path is null ? null : new FileResult(Path.GetFullPath(path)));
        }
    }
}
