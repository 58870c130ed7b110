/*
 * Windows entry point that loads its XAML resources and hands app construction to the shared MAUI
 * builder.
 */
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DalroTo.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
