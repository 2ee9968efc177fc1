namespace Quararel.Maui.Models;

/// <summary>One active safety document: its title and where to open it.</summary>
public class SafetyDocItem
{
    public string Title { get; set; }

    public string Url { get; set; }
}
