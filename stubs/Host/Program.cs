// Stand-in for the Windows host: the process start that WinUI's App.xaml.cs would be, and the
// screen: it reads commands from standard input, one a line, and after each prints the current
// page as text.
namespace DalroTo.Host;

public static class Program
{
    public static int Main()
    {
        var app = HostApp.Start(DalroTo.MauiProgram.CreateMauiApp);
        Console.Write(HostApp.Help + app.Render());
        // Input from a file or a pipe is echoed, so the output reads as a transcript.
        var echo = Console.IsInputRedirected;
        while (!app.HasQuit)
        {
            Console.Write("> ");
            var line = Console.ReadLine() ?? "quit";
            if (echo)
            {
                Console.WriteLine(line);
            }
            try
            {
                Console.Write(app.Execute(line));
            }
            catch (Exception e)
            {
                // On Windows an exception thrown on the UI thread would end the app; here it is shown.
                Console.WriteLine("[host] " + e);
            }
        }
        return 0;
    }
}
