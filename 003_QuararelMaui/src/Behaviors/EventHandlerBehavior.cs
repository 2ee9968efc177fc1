using System.Reflection;
using Microsoft.Maui.Controls;

namespace Quararel.Maui.Behaviors;

/// <summary>
/// Runs its <see cref="Actions"/> whenever the event named by <see cref="EventName"/> fires on the
/// element it is attached to, e.g. a page's Appearing. The actions bind against the element's
/// BindingContext.
/// </summary>
[ContentProperty(nameof(Actions))]
public class EventHandlerBehavior : Behavior<VisualElement>
{
    static readonly MethodInfo OnEventMethod =
        typeof(EventHandlerBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;

    VisualElement _AssociatedObject;
    EventInfo _EventInfo;
    Delegate _Handler;

    public string EventName { get; set; }

    public IList<InvokeCommandAction> Actions { get; } = new List<InvokeCommandAction>();

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        _AssociatedObject = bindable;

        _EventInfo = bindable.GetType().GetRuntimeEvent(EventName)
            ?? throw new ArgumentException($"{bindable.GetType().Name} has no event '{EventName}'.", nameof(EventName));
        // The handler takes (object, EventArgs), which any EventHandler or EventHandler<T> accepts.
        _Handler = Delegate.CreateDelegate(_EventInfo.EventHandlerType!, this, OnEventMethod);
        _EventInfo.AddEventHandler(bindable, _Handler);

        BindingContext = bindable.BindingContext;
        bindable.BindingContextChanged += AssociatedObject_BindingContextChanged;
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        _EventInfo?.RemoveEventHandler(bindable, _Handler);
        bindable.BindingContextChanged -= AssociatedObject_BindingContextChanged;
        _AssociatedObject = null;

        base.OnDetachingFrom(bindable);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        foreach (var action in Actions)
            action.BindingContext = BindingContext;
    }

    void AssociatedObject_BindingContextChanged(object sender, EventArgs e) =>
        BindingContext = _AssociatedObject?.BindingContext;

    void OnEvent(object sender, EventArgs e)
    {
        foreach (var action in Actions)
            action.Execute();
    }
}
