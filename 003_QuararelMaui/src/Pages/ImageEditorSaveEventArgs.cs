namespace Quararel.Maui.Pages;

public class ImageEditorSaveEventArgs : EventArgs
{
    public ImageEditorSaveEventArgs(string location)
    {
        Location = location;
    }

    /// <summary>The JPEG file the edited image was written to; the receiver may delete it.</summary>
    public string Location { get; }
}
