// Stand-in for the Windows host's screen: reads commands from standard input, one a line, and
// after each prints the current page as text.
using Microsoft.Maui.Hosting;

namespace DalroTo.Host;

public static class HostScreen
{
    /// <summary>Starts the app with createApp and runs the screen until `quit` or the end of input.</summary>
    public static int Run(Func<MauiApp> createApp, TextReader input, TextWriter output)
    {
        var app = HostApp.Start(createApp);
        output.Write(HostApp.Help + app.Render());
        // Input from a file or a pipe is echoed, so the output reads as a transcript.
        var echo = Console.IsInputRedirected;
        while (!app.HasQuit)
        {
            output.Write("> ");
            output.Flush();
            var line = input.ReadLine();
            if (line is null)
            {
                line = "quit";
            }
            if (echo)
            {
                output.WriteLine(line);
            }
            try
            {
                output.Write(app.Execute(line));
            }
            catch (Exception e)
            {
                // On Windows an exception thrown on the UI thread would end the app; here it is shown.
                output.WriteLine("[host] " + e);
            }
        }
        return 0;
    }
}
