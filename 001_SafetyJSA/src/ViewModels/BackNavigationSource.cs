namespace SafetyJSA.ViewModels;

/// <summary>
/// Indicates the source of attempted back navigation.
/// </summary>
public enum BackNavigationSource
{
    /// <summary>
    /// Lets back handling react differently to hardware, gesture and Shell back actions.
    /// </summary>
    Other,
    ShellNavigation,
    AndroidHardwareButton,
    iOSBackSwipe
}
