/*
 * Renders an HTML string to a PDF file on Android. It loads the HTML into an offscreen WebView and
 * prints it through the platform print adapter. Convert returns a task that completes with the
 * first value Status takes after it is reset. WebViewCallback, PdfLayoutResultCallback and
 * PdfWriteResultCallback all share the same options object and report through its Status. The
 * steps run in order: the page loads, layout is posted to the main thread, and then every page is
 * written to PdfFilePath.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Pdf;
using Android.OS;
using Android.Print;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Microsoft.Maui.ApplicationModel;
using SafetyJSA.Services.HtmlToPdf;
using File = Java.IO.File;
using WebView = Android.Webkit.WebView;

namespace SafetyJSA.Platforms.Android;

public class HtmlToPdfService : IHtmlToPdfService
{
    public Task<HtmlToPdfResult> Convert(HtmlToPdfOptions options)
    {
        var taskSource = new TaskCompletionSource<HtmlToPdfResult>();
        // Status is reset before the handler is attached, so this reset does not complete the
        // task.
        options.Status = HtmlToPdfResult.Unknown;
        options.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(HtmlToPdfOptions.Status))
            {
                // TrySetResult accepts only the first status. A later Completed after an earlier
                // Failed, or a repeated callback, leaves the result unchanged.
                taskSource.TrySetResult(options.Status);
            }
        };
        try
        {
            // The WebView is not attached to a window here. Its explicit layout from PageWidth and
            // PageHeight is what gives it a size to render at.
            var webView = new WebView(global::Android.App.Application.Context)
            {
                Settings = { JavaScriptEnabled = true }
            };
            webView.DrawingCacheEnabled = true;
            webView.SetLayerType(LayerType.Software, null);
            webView.Layout(0, 0,
                (int)options.PageWidth,
                (int)options.PageHeight);
            webView.LoadDataWithBaseURL(null,
                options.Html, "text/HTML", "UTF-8", null);
            webView.SetWebViewClient(new WebViewCallback(options));
        }
        catch
        {
            // Any exception during setup reports Failed, which completes the task at once.
            options.Status = HtmlToPdfResult.Failed;
        }
        return taskSource.Task;
    }
}

public class WebViewCallback : WebViewClient
{
    readonly HtmlToPdfOptions _Options;
    /// <summary>
    /// OnPageFinished can fire more than once for one load, and this flag ensures layout starts
    /// only on the first call.
    /// </summary>
    bool _IsComplete;

    public WebViewCallback(HtmlToPdfOptions options)
    {
        _Options = options;
    }

    /// <summary>
    /// Returning false lets the WebView load every URL itself instead of handing navigation to
    /// another app.
    /// </summary>
    public override bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request)
    {
        return false;
    }

    public override void OnPageFinished(WebView? view, string? url)
    {
        if (!_IsComplete)
        {
            _IsComplete = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnPageLoaded(view!);
            });
        }
    }
    
    void OnPageLoaded(WebView view)
    {
        try
        {
            // Below API level 19 the method returns without setting Status.
            if ((int)Build.VERSION.SdkInt < 19) return;
            var builder = new PrintAttributes.Builder();
            builder.SetMediaSize(PrintAttributes.MediaSize.IsoA4);
            // PageDpi sets both axes; for example, 300 gives a 300 by 300 dpi render on A4 with no
            // margins.
            builder.SetResolution(new PrintAttributes.Resolution("pdf", "pdf", (int)_Options.PageDpi, (int)_Options.PageDpi));
            builder.SetMinMargins(PrintAttributes.Margins.NoMargins);
            var attributes = builder.Build();
            // The file path is passed as the document name. The file itself is opened later, in
            // PdfLayoutResultCallback.
            var adapter = view.CreatePrintDocumentAdapter(_Options.PdfFilePath);
            // Layout is requested without old attributes, a cancel signal or extras. The callback
            // carries the adapter and the options so that it can start the write.
            adapter.OnLayout(null, attributes, null,
                new PdfLayoutResultCallback
                {
                    Adapter = adapter,
                    Options = _Options
                }, null);
        }
        catch
        {
            _Options.Status = HtmlToPdfResult.Failed;
        }
    }

    public override void OnReceivedError(WebView? view, [GeneratedEnum] ClientError errorCode, string? description, string? failingUrl)
    {
        base.OnReceivedError(view, errorCode, description, failingUrl);
        // Load errors report Failed even if the page still finishes. Because the task keeps only
        // the first status, a later Completed no longer changes the result.
        _Options.Status = HtmlToPdfResult.Failed;
    }

    public override void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? errorResponse)
    {
        base.OnReceivedHttpError(view, request, errorResponse);
        _Options.Status = HtmlToPdfResult.Failed;
    }
}

/// <summary>
/// The registered Java name lets the print framework call this managed subclass. The IntPtr
/// constructor lets the runtime wrap an existing Java instance.
/// </summary>
[Register("android/print/PdfLayoutResultCallbackMaui")]
public class PdfLayoutResultCallback : PrintDocumentAdapter.LayoutResultCallback
{
    public HtmlToPdfOptions Options { get; set; }
    public PrintDocumentAdapter Adapter { get; set; }
    public PdfLayoutResultCallback(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }
    public PdfLayoutResultCallback()
    {
    }

    public override void OnLayoutFinished(PrintDocumentInfo? info, bool changed)
    {
        try
        {
            // Opens PdfFilePath for writing, creating the file or truncating any old content.
            // PdfWriteResultCallback closes the descriptor when the write ends.
            var parcelFD = ParcelFileDescriptor.Open(new File(Options.PdfFilePath),
                ParcelFileMode.Create | ParcelFileMode.Truncate | ParcelFileMode.WriteOnly);
            var writeResultCallback = new PdfWriteResultCallback(Options) { FileDescriptor = parcelFD };
            // Requests every page and gives a fresh cancel signal that is never triggered here.
            Adapter.OnWrite(new[] { PageRange.AllPages }, parcelFD, new CancellationSignal(), writeResultCallback);
        }
        catch (Exception)
        {
            Options.Status = HtmlToPdfResult.Failed;
        }
        base.OnLayoutFinished(info, changed);
    }

    public override void OnLayoutCancelled()
    {
        base.OnLayoutCancelled();
        // Cancelled or failed layout both report Failed, and no file write is attempted.
        Options.Status = HtmlToPdfResult.Failed;
    }

    public override void OnLayoutFailed(Java.Lang.ICharSequence? error)
    {
        base.OnLayoutFailed(error);
        Options.Status = HtmlToPdfResult.Failed;
    }
}

/// <summary>
/// Completed is set only here, after all pages are written. Cancel and failure both report Failed.
/// The output file's descriptor is closed when the write ends, before the status is set.
/// </summary>
[Register("android/print/PdfWriteResultMaui")]
public class PdfWriteResultCallback : PrintDocumentAdapter.WriteResultCallback
{
    readonly HtmlToPdfOptions _Options;
    public ParcelFileDescriptor FileDescriptor { get; set; }

    public PdfWriteResultCallback(HtmlToPdfOptions options, IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {
        _Options = options;
    }

    public PdfWriteResultCallback(HtmlToPdfOptions options)
    {
        _Options = options;
    }

    public override void OnWriteFinished(PageRange[]? pages)
    {
        base.OnWriteFinished(pages);
        FileDescriptor?.Close();
        _Options.Status = HtmlToPdfResult.Completed;
    }

    public override void OnWriteCancelled()
    {
        base.OnWriteCancelled();
        FileDescriptor?.Close();
        _Options.Status = HtmlToPdfResult.Failed;
    }

    public override void OnWriteFailed(Java.Lang.ICharSequence? error)
    {
        base.OnWriteFailed(error);
        FileDescriptor?.Close();
        _Options.Status = HtmlToPdfResult.Failed;
    }
}
