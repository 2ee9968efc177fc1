using System.ComponentModel;

namespace SafetyJSA.Services.HtmlToPdf;

/// <summary>
/// One HTML-to-PDF job: the HTML, where the PDF goes and the page it is laid out on. The
/// converter reports its progress through Status, which raises PropertyChanged on each change.
/// </summary>
public class HtmlToPdfOptions : INotifyPropertyChanged
{
    private HtmlToPdfResult _Status;

    public string Html { get; set; }

    public string PdfFilePath { get; set; }

    /// <summary>
    /// Page size in pixels; the default is an A4 page at 96 pixels per inch.
    /// </summary>
    public double PageWidth { get; set; } = 794;

    public double PageHeight { get; set; } = 1123;

    /// <summary>
    /// Print resolution of the PDF, in dots per inch.
    /// </summary>
    public double PageDpi { get; set; } = 300;

    public HtmlToPdfResult Status
    {
        get => _Status;
        set
        {
            if (_Status == value)
            {
                return;
            }

            _Status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
