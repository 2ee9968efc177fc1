// Stands in for what MauiApplication and MauiAppCompatActivity do on Android: start the app and show its window.
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Headless;

/// Starts a MAUI app without a platform: dispatcher, Essentials, app, window, handlers, Shell content.
/// Prints what happens (pages, navigation, dialogs, outside calls) and keeps it in Log.
public sealed class HeadlessHost
{
    public HeadlessDispatcher Dispatcher { get; } = new();
    public HeadlessAlerts Alerts { get; }
    public List<string> Log { get; } = new();
    public string DataDir { get; private set; } = "";
    public MauiApp MauiApp { get; private set; } = null!;
    public Application App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    public HeadlessHost() => Alerts = new HeadlessAlerts(Print);

    public void Print(string what)
    {
        lock (Log) Log.Add(what);
        Console.WriteLine($"[host] {what}");
    }

    /// Call on the UI thread (inside Dispatcher.Run). createMauiApp is the app's MauiProgram.CreateMauiApp;
    /// its assembly gives AppInfo's name and version.
    public void Start(Func<MauiApp> createMauiApp, string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        DispatcherProvider.SetCurrent(Dispatcher);            // before the app's DI resolves IDispatcherProvider
        HeadlessEssentials.Install(this, createMauiApp.Method.DeclaringType!.Assembly); // before App() runs
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new HeadlessFontNamedSizes()); // as the Android backend does

        MauiApp = createMauiApp();                            // Build() itself runs the IMauiInitializeServices
                                                              // (MainThread -> our dispatcher)
        var keyed = Alerts.KeyedServices();
        var appContext = new MauiContext(new OverlayServices(MauiApp.Services, keyed));
        App = (Application)MauiApp.Services.GetRequiredService<IApplication>();   // runs App() ctor
        App.Handler = new HeadlessElementHandler(appContext); // Application.Current.FindMauiContext() fallbacks
        App.PageAppearing += (_, p) => Print($"page {p.GetType().Name}");

        var scope = MauiApp.Services.CreateScope();           // = MakeWindowScope
        var windowContext = new MauiContext(new OverlayServices(scope.ServiceProvider, keyed));
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(windowContext)); // added to App.Windows
        Window.Handler = new HeadlessElementHandler(windowContext);

        // Every page gets a handler when it enters the tree (Shell creates pages lazily on navigation).
        void Attach(Element e) { if (e is Page p && p.Handler is null) p.Handler = new HeadlessViewHandler(windowContext); }
        Window.DescendantAdded += (_, e) => Attach(e.Element);
        foreach (var e in ((IElementController)Window).Descendants()) Attach(e);

        // Shell creates a ShellContent's templated root page only when a platform renderer asks for it.
        // Do the renderer's part: realize the current content now and whenever the current item/state changes
        // (before Shell raises Navigated, which waits for CurrentPage != null).
        void Realize() { if (Shell.Current?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController c) c.GetOrCreateContent(); }
        void Hook(Page? p)
        {
            if (p is Shell s)
            {
                Print($"shell at {s.CurrentState?.Location}");
                s.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "CurrentState") Print($"shell at {s.CurrentState?.Location}");
                    if (e.PropertyName is "CurrentItem" or "CurrentState") Realize();
                };
            }
            Realize();
        }
        // MainPage/Window.Page replaced later: PropertyChanged fires before the new page is parented, so defer.
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Window.Page)) return;
            Print($"main page {Window.Page?.GetType().Name}");
            Dispatcher.Dispatch(() => Hook(Window.Page));
        };
        Hook(Window.Page);

        ((IWindow)Window).Created();                          // App.OnStart
        ((IWindow)Window).Activated();                        // Window.IsActivated -> page Appearing
        ((IWindow)Window).Resumed();
    }
}
