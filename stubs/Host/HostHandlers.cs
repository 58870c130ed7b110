// Stand-in for the Windows host: the platform side of a window and its pages. WinUI gives each a
// native control; here a stub handler with an empty mapper stands in, so the elements count as shown.
// The services wrapper answers MAUI's dialog requests, which WinUI would show as ContentDialogs.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace DalroTo.Host;

internal sealed class StubWindowHandler : ElementHandler<IElement, object>
{
    public StubWindowHandler() : base(new PropertyMapper<IElement, StubWindowHandler>())
    {
    }

    protected override object CreatePlatformElement() => new();
}

internal sealed class StubPageHandler : ViewHandler<IView, object>
{
    public StubPageHandler() : base(new PropertyMapper<IView, StubPageHandler>())
    {
    }

    protected override object CreatePlatformView() => new();
}

/// <summary>The app's services, plus the three keyed dialog services that MAUI asks the window for.</summary>
internal sealed class HostServices : IServiceProvider, IKeyedServiceProvider
{
    private readonly IServiceProvider _inner;
    private readonly Dictionary<string, object> _dialogs;

    public HostServices(IServiceProvider inner, HostDialogs dialogs)
    {
        _inner = inner;
        _dialogs = new()
        {
            ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)dialogs.Alert,
            ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string>>)dialogs.ActionSheet,
            ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string>>)dialogs.Prompt,
        };
    }

    public object? GetService(Type serviceType) => _inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is string key && _dialogs.TryGetValue(key, out var dialog) && serviceType.IsInstanceOfType(dialog)
            ? dialog
            : (_inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service {serviceType} with key {serviceKey}.");
}

/// <summary>
/// The open dialog, if any: its text, and where its answer goes. One typed line answers it.
/// </summary>
public sealed class HostDialogs
{
    private sealed record Dialog(string Text, Action<string> Answer);

    private volatile Dialog? _open;

    public string? OpenText => _open?.Text;

    public bool IsOpen => _open is not null;

    /// <summary>Answers the open dialog with one typed line.</summary>
    public void Answer(string line)
    {
        var open = _open ?? throw new InvalidOperationException("No dialog is open.");
        _open = null;
        open.Answer(line.Trim());
    }

    internal Task<bool> Alert(Page page, AlertArguments a)
    {
        var done = new TaskCompletionSource<bool>();
        var hint = a.Accept is null
            ? $"answer: Enter = {a.Cancel}"
            : $"answer: 1 = {a.Accept}, 2 = {a.Cancel}";
        Open(Lines(a.Title, a.Message, hint), line =>
            done.SetResult(a.Accept is not null && (line == "1" || Same(line, a.Accept))));
        return done.Task;
    }

    internal Task<string> ActionSheet(Page page, ActionSheetArguments a)
    {
        var done = new TaskCompletionSource<string>();
        var choices = (a.Buttons ?? []).Append(a.Destruction).Append(a.Cancel).Where(b => b is not null).ToList();
        Open(Lines(a.Title, null, string.Join("\n", choices.Select((c, i) => $"  {i + 1} = {c}")), "answer: a number or a text"), line =>
        {
            var pick = int.TryParse(line, out var n) && n >= 1 && n <= choices.Count
                ? choices[n - 1]
                : choices.FirstOrDefault(c => Same(line, c)) ?? a.Cancel;
            done.SetResult(pick!);
        });
        return done.Task;
    }

    internal Task<string> Prompt(Page page, PromptArguments a)
    {
        var done = new TaskCompletionSource<string>();
        var hint = $"answer: the text{(string.IsNullOrEmpty(a.Placeholder) ? "" : $" ({a.Placeholder})")}; an empty line = {a.Cancel}";
        Open(Lines(a.Title, a.Message, hint), line => done.SetResult(line.Length == 0 ? null! : line));
        return done.Task;
    }

    private void Open(string text, Action<string> answer) => _open = new Dialog(text, answer);

    private static bool Same(string a, string? b) => string.Equals(a, b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string Lines(params string?[] lines) =>
        "-- dialog --\n" + string.Join("\n", lines.Where(l => !string.IsNullOrEmpty(l))) + "\n";
}
