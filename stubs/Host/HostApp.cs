// Stand-in for the Windows host: starts a MAUI app as MauiWinUIApplication does (the app, its
// window, handlers on the window and on each page as it appears) and takes the screen's commands.
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace DalroTo.Host;

public sealed class HostApp : IPlatformApplication
{
    public const string Help =
        "commands: show | tap N|TEXT | type N|PLACEHOLDER TEXT | toggle N|TEXT | tab ROUTE | back | wait SECONDS | quit\n";

    private static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private MauiContext _context = null!;
    private List<HostInput> _inputs = new();

    private HostApp(MauiApp app)
    {
        Services = app.Services;
        Application = app.Services.GetRequiredService<IApplication>();
    }

    public IServiceProvider Services { get; }

    public IApplication Application { get; }

    public Window Window { get; private set; } = null!;

    /// <summary>The dialog the app shows, if any; the next command line answers it.</summary>
    public HostDialogs Dialogs { get; } = new();

    public bool HasQuit { get; private set; }

    /// <summary>
    /// Installs the platform, builds the app with createApp (MauiProgram.CreateMauiApp) on the UI
    /// thread, makes it IPlatformApplication.Current, creates its window and waits until it is idle.
    /// </summary>
    public static HostApp Start(Func<MauiApp> createApp)
    {
        HostPlatform.Install();
        var host = HostPlatform.Invoke(() =>
        {
            var host = new HostApp(createApp());
            IPlatformApplication.Current = host;
            host._context = new MauiContext(new HostServices(host.Services, host.Dialogs));
            var window = (Window)host.Application.CreateWindow(null);
            var handler = new StubWindowHandler();
            handler.SetMauiContext(host._context);
            window.Handler = handler;
            host.Window = window;
            // CurrentState changes with every navigation, also where Navigated is not raised.
            host.Shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentState))
                {
                    host.Attach();
                }
            };
            host.Attach();
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            return host;
        });
        host.Settle();
        return host;
    }

    /// <summary>The window's page: the app's shell.</summary>
    private Shell Shell => (Shell)Window.Page!;

    /// <summary>The current page as text (or the open dialog's text), numbering its inputs.</summary>
    public string Render()
    {
        if (Dialogs.OpenText is { } dialog)
        {
            return dialog;
        }
        return HostPlatform.Invoke(() =>
        {
            Attach();
            var draw = PageText.Draw(Shell);
            _inputs = draw.Inputs;
            return draw.Text;
        });
    }

    /// <summary>Runs one command line of the screen (or answers the open dialog) and returns what the screen then shows.</summary>
    public string Execute(string line)
    {
        line = line.Trim();
        if (Dialogs.IsOpen)
        {
            HostPlatform.Invoke(() => Dialogs.Answer(line));
            Settle();
            return Render();
        }
        var space = line.IndexOf(' ');
        var command = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var argument = space < 0 ? string.Empty : line[(space + 1)..].Trim();
        string? note = command switch
        {
            "" or "show" => null,
            "tap" => Act(argument, Tap),
            "toggle" => Act(argument, Toggle),
            "type" => Type(argument),
            "tab" => Tab(argument),
            "back" => HostPlatform.Invoke(Back),
            "wait" => Wait(argument),
            "quit" => Quit(),
            _ => "unknown command\n" + Help,
        };
        if (HasQuit)
        {
            return string.Empty;
        }
        Settle();
        return note + Render();
    }

    private void Settle() => HostPlatform.Dispatcher.RunUntilIdle(() => Dialogs.IsOpen);

    // Gives each page that appears its stub handler and the shell's current tab its page.
    private void Attach()
    {
        Ensure(Shell);
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
        {
            Ensure(content.GetOrCreateContent());
        }
        foreach (var page in Shell.Navigation.NavigationStack.OfType<Page>())
        {
            Ensure(page);
        }
    }

    private void Ensure(Page page)
    {
        if (page.Handler is null)
        {
            var handler = new StubPageHandler();
            handler.SetMauiContext(_context);
            page.Handler = handler;
        }
    }

    // An element by its number, else by its caption: the same text first, then one that holds it.
    private string? Act(string argument, Func<HostInput, string?> action)
    {
        var input = int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? _inputs.FirstOrDefault(i => i.Number == number)
            : argument.Length == 0 ? null
            : _inputs.FirstOrDefault(i => string.Equals(i.Caption, argument, StringComparison.OrdinalIgnoreCase))
              ?? _inputs.FirstOrDefault(i => i.Caption.Contains(argument, StringComparison.OrdinalIgnoreCase));
        return input is null ? $"no element \"{argument}\"\n" : HostPlatform.Invoke(() => action(input));
    }

    private static string? Tap(HostInput input)
    {
        if (!input.Element.IsEnabled)
        {
            return "disabled\n";
        }
        switch (input.Kind)
        {
            case "button":
                ((IButton)input.Element).Clicked();
                return null;
            case "tap":
                foreach (var tap in input.Element.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                {
                    SendTapped.Invoke(tap, [input.Element, null]);
                }
                return null;
            case "switch" or "check":
                return Toggle(input);
            default:
                input.Element.Focus();
                return null;
        }
    }

    private static string? Toggle(HostInput input)
    {
        if (!input.Element.IsEnabled)
        {
            return "disabled\n";
        }
        switch (input.Element)
        {
            case Switch sw:
                sw.IsToggled = !sw.IsToggled;
                return null;
            case CheckBox box:
                box.IsChecked = !box.IsChecked;
                return null;
            default:
                return "not a switch or check box\n";
        }
    }

    // "type 3 text" or "type PLACEHOLDER text": the longest placeholder that starts the argument wins.
    private string? Type(string argument)
    {
        var entries = _inputs.Where(i => i.Kind == "entry").ToList();
        var space = argument.IndexOf(' ');
        HostInput? input;
        string text;
        if (space > 0 && int.TryParse(argument[..space], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            input = entries.FirstOrDefault(i => i.Number == number);
            text = argument[(space + 1)..];
        }
        else
        {
            input = entries
                .Where(i => i.Caption.Length > 0 && argument.StartsWith(i.Caption + " ", StringComparison.OrdinalIgnoreCase))
                .MaxBy(i => i.Caption.Length);
            text = input is null ? string.Empty : argument[(input.Caption.Length + 1)..];
        }
        if (input is null)
        {
            return $"no entry \"{argument}\"\n";
        }
        if (!input.Element.IsEnabled)
        {
            return "disabled\n";
        }
        HostPlatform.Invoke(() => ((InputView)input.Element).Text = text);
        return null;
    }

    // A tab by its route; any other route is pushed, as Shell.GoToAsync does.
    private string? Tab(string route)
    {
        var tab = PageText.Tabs(Shell).FirstOrDefault(t => string.Equals(t.Route, route, StringComparison.OrdinalIgnoreCase));
        var going = HostPlatform.Invoke(() => Shell.GoToAsync(tab.Section is null ? route : "//" + tab.Route));
        Settle();
        return going.IsFaulted ? going.Exception!.InnerException!.Message + "\n" : null;
    }

    private string? Back() => Shell.SendBackButtonPressed() ? null : "nothing to go back to\n";

    private string? Wait(string argument)
    {
        if (!double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
        {
            return "wait SECONDS\n";
        }
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        return null;
    }

    // Closing the window: WinUI sends Destroying, then the process ends.
    private string? Quit()
    {
        HostPlatform.Invoke(() => ((IWindow)Window).Destroying());
        HasQuit = true;
        return null;
    }
}
