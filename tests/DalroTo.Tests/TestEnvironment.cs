using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DalroTo.Api;
using DalroTo.Host;
using DalroTo.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalroTo.Tests;

/// <summary>
/// Shared by every test: a fresh DOBERMAN_DATA folder, the host platform stand-in, and the backend
/// stand-in started in-process on a free loopback port that DOBERMAN_API_URL names. Set up once,
/// before anything reads ApiConfig.BaseUrl.
/// </summary>
public static class TestEnvironment
{
    public const string Password = "password1";

    public static string DataDirectory { get; private set; } = "";
    /// <summary>The checkout's stubs/ folder.</summary>
    public static readonly string Stubs = FindStubs(new DirectoryInfo(AppContext.BaseDirectory));
    public static Backend Backend { get; private set; } = null!;
    public static BackendStore Store => Backend.Store;

#pragma warning disable CA2255 // the test assembly's own setup
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Start()
    {
        DataDirectory = Directory.CreateTempSubdirectory("doberman-tests-").FullName;
        Environment.SetEnvironmentVariable("DOBERMAN_DATA", DataDirectory);
        // Windows' schtasks.exe, which DesktopAutostart runs, is stood in for by stubs/Host/schtasks.exe.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "Host") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("DOBERMAN_API_URL", $"http://127.0.0.1:{port}/");
        HostPlatform.Install();
        Backend = Backend.StartAsync($"http://127.0.0.1:{port}").GetAwaiter().GetResult();
        // The program starts here, off the UI thread: its start waits for that thread to go idle.
        _ = AppServices.App;
        // A connect still going when the tests end (QuickConnect reaches the shared MainViewModel)
        // must not leave the core holding the fixed ports: stop it as the app does on exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ((WinUI.WindowsVpnService)AppServices.Get<Interfaces.IVpnService>()).StopOnExit();
    }

    private static string FindStubs(DirectoryInfo dir) =>
        File.Exists(Path.Combine(dir.FullName, "stubs", "node.json")) ? Path.Combine(dir.FullName, "stubs") : FindStubs(dir.Parent!);

    public static string NewEmail() => $"user{Guid.NewGuid():N}@test.example";

    /// <summary>Registers a fresh account (no access, e-mail unconfirmed) and stays signed in to it.</summary>
    public static async Task<string> NewAccountAsync()
    {
        var email = NewEmail();
        await new AuthApiClient().RegisterAsync(email, Password);
        return email;
    }

    /// <summary>Clears the stored token, as the app's logout does.</summary>
    public static Task SignOutAsync() => new AuthApiClient().LogoutAsync();
}
