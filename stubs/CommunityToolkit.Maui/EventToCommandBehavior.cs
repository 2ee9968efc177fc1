// Stand-in for CommunityToolkit.Maui.Behaviors.EventToCommandBehavior (package CommunityToolkit.Maui, not
// served here): runs Command when the named event of the attached view fires, with CommandParameter or,
// when that is unset, the event's arguments.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

public class EventToCommandBehavior : Behavior<VisualElement>
{
	VisualElement _View;
	EventInfo _Event;
	Delegate _Handler;

	/// <summary>
	/// The toolkit's EventName has a change callback that moves the handler to the new event; this
	/// one has none, so setting EventName after attaching does nothing.
	/// </summary>
	public static readonly BindableProperty EventNameProperty = BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));

	public string EventName
	{
		get => (string)GetValue(EventNameProperty);
		set => SetValue(EventNameProperty, value);
	}

	public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

	public ICommand Command
	{
		get => (ICommand)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

	public object CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	protected override void OnAttachedTo(VisualElement bindable)
	{
		base.OnAttachedTo(bindable);
		_View = bindable;
		BindingContext = bindable.BindingContext;
		bindable.BindingContextChanged += View_BindingContextChanged;
		_Event = bindable.GetType().GetRuntimeEvent(EventName) ?? throw new ArgumentException($"No event '{EventName}' on {bindable.GetType().Name}.");
		_Handler = GetType().GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance).CreateDelegate(_Event.EventHandlerType, this);
		_Event.AddEventHandler(bindable, _Handler);
	}

	protected override void OnDetachingFrom(VisualElement bindable)
	{
		_Event?.RemoveEventHandler(bindable, _Handler);
		bindable.BindingContextChanged -= View_BindingContextChanged;
		_View = null;
		base.OnDetachingFrom(bindable);
	}

	void View_BindingContextChanged(object sender, EventArgs e) => BindingContext = _View.BindingContext;

	void OnEvent(object sender, object eventArgs)
	{
		// The toolkit can also pass the event arguments through an EventArgsConverter; this stub
		// has no converter.
		var parameter = CommandParameter ?? eventArgs;
		if (Command?.CanExecute(parameter) == true)
		{
			Command.Execute(parameter);
		}
	}
}
