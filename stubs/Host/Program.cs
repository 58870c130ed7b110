// Stand-in for the Windows host: the process start that WinUI's App.xaml.cs would be.
namespace DalroTo.Host;

public static class Program
{
    public static int Main() => HostScreen.Run(DalroTo.MauiProgram.CreateMauiApp, Console.In, Console.Out);
}
