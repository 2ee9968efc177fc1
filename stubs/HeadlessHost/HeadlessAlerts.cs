// Stands in for the Android dialogs behind Page.DisplayAlert/DisplayActionSheet/DisplayPromptAsync (MAUI's alert hook).
using Microsoft.Maui.Controls.Internals;

namespace Headless;

/// Answers dialogs. Window.AlertManager looks these three keyed delegates up in the window handler's
/// MauiContext.Services (keys are MAUI's internal AlertManager constants). Each answer is the next queued one
/// (the button text pressed, or the text typed in a prompt; null = cancel), else the default: an alert's
/// accept button, an action sheet's cancel button, a prompt's initial value. Every dialog is printed with its answer.
public sealed class HeadlessAlerts(Action<string> print)
{
    public readonly Queue<string?> Answers = new();

    string? Next(string? fallback) => Answers.TryDequeue(out var answer) ? answer : fallback;

    internal Dictionary<(Type, object), object> KeyedServices() => new()
    {
        [(typeof(Func<Page, AlertArguments, Task<bool>>), "Microsoft.Maui.Controls.DisplayAlert")] =
            (Func<Page, AlertArguments, Task<bool>>)((p, a) =>
            {
                var pressed = Next(a.Accept ?? a.Cancel);
                print($"alert '{a.Title}': {a.Message} [{a.Accept}|{a.Cancel}] -> {pressed}");
                return Task.FromResult(pressed is not null && pressed == a.Accept);
            }),
        [(typeof(Func<Page, ActionSheetArguments, Task<string>>), "Microsoft.Maui.Controls.DisplayActionSheet")] =
            (Func<Page, ActionSheetArguments, Task<string>>)((p, a) => Answer($"sheet '{a.Title}': [{string.Join("|", a.Buttons)}|{a.Cancel}]", Next(a.Cancel))),
        [(typeof(Func<Page, PromptArguments, Task<string>>), "Microsoft.Maui.Controls.DisplayPrompt")] =
            (Func<Page, PromptArguments, Task<string>>)((p, a) => Answer($"prompt '{a.Title}': {a.Message}", Next(a.InitialValue))),
    };

    Task<string> Answer(string what, string? answer) { print($"{what} -> {answer}"); return Task.FromResult(answer!); }
}

/// The app's service provider plus a few keyed services of the host.
sealed class OverlayServices(IServiceProvider inner, Dictionary<(Type, object), object> keyed) : IKeyedServiceProvider
{
    public object? GetService(Type t) => inner.GetService(t);
    public object? GetKeyedService(Type t, object? key) =>
        key is not null && keyed.TryGetValue((t, key), out var s) ? s : ((IKeyedServiceProvider)inner).GetKeyedService(t, key);
    public object GetRequiredKeyedService(Type t, object? key) =>
        GetKeyedService(t, key) ?? throw new InvalidOperationException($"No keyed service {t} '{key}'");
}
