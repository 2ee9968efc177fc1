using Microsoft.Maui.Controls;
using Quararel.Maui.Resources;

namespace Quararel.Maui;

public static class Platform
{
    /// <summary>
    /// Merges the library's default styles into the application's resources, so an app can use and
    /// override them by key. Call it once the Application exists; a second call adds nothing.
    /// </summary>
    public static void Init()
    {
        var resources = Application.Current?.Resources
            ?? throw new InvalidOperationException("Platform.Init needs a running Application.");

        if (!resources.MergedDictionaries.Contains(DefaultStyles.SharedInstance))
            resources.MergedDictionaries.Add(DefaultStyles.SharedInstance);
    }
}
