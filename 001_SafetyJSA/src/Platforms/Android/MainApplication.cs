using Android.App;
using Android.Runtime;

namespace SafetyJSA.Platforms.Android;

/// <summary>
/// The Android head's application: starts the app through MauiProgram.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
