using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace Quararel.Maui.Behaviors;

/// <summary>
/// Runs <see cref="Command"/> when the owning <see cref="EventHandlerBehavior"/> sees its event.
/// </summary>
public class InvokeCommandAction : BindableObject
{
    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>The command gets no parameter and is skipped while it cannot execute.</summary>
    public void Execute()
    {
        if (Command?.CanExecute(null) == true)
            Command.Execute(null);
    }
}
