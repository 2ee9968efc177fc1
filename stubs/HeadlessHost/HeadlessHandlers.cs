// Stands in for MAUI's Android handlers (ApplicationHandler, WindowHandler, PageHandler): no platform views at all;
// and for the Android FontNamedSizeService (FontSize="Medium" etc.).
using Microsoft.Maui.Controls.Internals;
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

/// Named font sizes in Android's values (sp).
public sealed class HeadlessFontNamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Body or NamedSize.Subtitle => 16,
        NamedSize.Caption => 12,
        NamedSize.Header => 96,
        NamedSize.Title => 24,
        _ => 14,                                              // Default, Small
    };
}
