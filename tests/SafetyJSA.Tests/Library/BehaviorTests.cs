/*
 * Checks that event-to-command behaviors on a page run the commands found by binding path in the
 * page's binding context, in the order the events happen, by pushing and then popping the page on
 * the bare headless app.
 */
using Microsoft.Maui.Controls;
using Quararel.Maui.Behaviors;

namespace SafetyJSA.Tests.Library;

[Collection(MauiUi.Name)]
public class BehaviorTests
{
    [Fact]
    public void A_page_event_runs_the_command_bound_in_the_pages_binding_context() => LibraryHost.Run(async (host, navigation) =>
    {
        var ran = new List<string>();
        var page = new ContentPage();
        foreach (var name in new[] { "Appearing", "Disappearing" })
        {
            var action = new InvokeCommandAction();
            // The binding path equals the event name, so each action picks the same-named command
            // from the anonymous context set below.
            action.SetBinding(InvokeCommandAction.CommandProperty, name);
            var behavior = new EventHandlerBehavior { EventName = name };
            behavior.Actions.Add(action);
            page.Behaviors.Add(behavior);
        }
        page.BindingContext = new
        {
            Appearing = new Command(() => ran.Add("appearing")),
            Disappearing = new Command(() => ran.Add("disappearing"))
        };

        await navigation.PushAsync(page);
        await navigation.PopAsync();
        Assert.Equal(new[] { "appearing", "disappearing" }, ran);
    });
}
