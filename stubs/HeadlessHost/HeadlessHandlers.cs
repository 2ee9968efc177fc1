// Stands in for MAUI's Android handlers (ApplicationHandler, WindowHandler, PageHandler): no platform views at all.
using Microsoft.Maui.Handlers;

namespace Headless;

/// Handler for Application and Window: no platform object, no property mapping.
/// Its only job is to carry an IMauiContext (DI services for Shell page creation, dispatcher, alerts).
public sealed class HeadlessElementHandler : ElementHandler<IElement, object>
{
    public HeadlessElementHandler(IMauiContext context) : base(new PropertyMapper<IElement, HeadlessElementHandler>()) => SetMauiContext(context);
    protected override object CreatePlatformElement() => new();
}

/// Handler for pages: makes Page.IsPlatformEnabled true (DisplayAlert etc. are dispatched instead of queued).
public sealed class HeadlessViewHandler : ViewHandler<IView, object>
{
    public HeadlessViewHandler(IMauiContext context) : base(new PropertyMapper<IView, HeadlessViewHandler>()) => SetMauiContext(context);
    protected override object CreatePlatformView() => new();
}
