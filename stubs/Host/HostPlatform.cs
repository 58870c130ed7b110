// Stand-in for the Windows host: installs the platform services that WinUI gives a MAUI app and
// that throw on plain net10.0 (Essentials, the UI thread's dispatcher). The tests call it too.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace DalroTo.Host;

public static class HostPlatform
{
    private static readonly object Gate = new();
    private static HostDispatcher? _dispatcher;

    /// <summary>The UI thread's dispatcher (set by Install).</summary>
    public static HostDispatcher Dispatcher => _dispatcher ?? throw new InvalidOperationException("HostPlatform.Install() first.");

    /// <summary>
    /// Installs the platform services, kept in DOBERMAN_DATA (default: Doberman under the user's local
    /// app data), and the one-thread dispatcher. Later calls do nothing.
    /// </summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (_dispatcher is not null)
            {
                return;
            }
            var data = Environment.GetEnvironmentVariable("DOBERMAN_DATA") is { Length: > 0 } set
                ? set
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Doberman");
            data = Directory.CreateDirectory(data).FullName;

            SetInternal(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(data, "preferences.json")));
            SetInternal(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(data, "securestorage.json")));
            SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(data));
            SetInternal(typeof(Clipboard), "SetDefault", new HostClipboard(Path.Combine(data, "clipboard.txt")));
            SetInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo());
            SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
            SetInternal(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
            SetInternal(typeof(Connectivity), "SetCurrent", new HostConnectivity());
            SetInternal(typeof(HapticFeedback), "SetDefault", new HostHapticFeedback());
            SetInternal(typeof(Launcher), "SetDefault", new HostLauncher());
            SetInternal(typeof(Browser), "SetDefault", new HostBrowser());
            SetInternal(typeof(Share), "SetDefault", new HostShare());

            var dispatcher = new HostDispatcher();
            DispatcherProvider.SetCurrent(dispatcher);
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, [(Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(a => dispatcher.Dispatch(a))]);
            _dispatcher = dispatcher;
        }
    }

    /// <summary>Waits until the UI queue is idle (see HostDispatcher.RunUntilIdle).</summary>
    public static void RunUntilIdle() => Dispatcher.RunUntilIdle();

    /// <summary>Runs work on the UI thread and waits for it.</summary>
    public static T Invoke<T>(Func<T> work) => Dispatcher.Invoke(work);

    public static void Invoke(Action work) => Dispatcher.Invoke(work);

    /// <summary>Starts async work on the UI thread; the task ends when it ends.</summary>
    public static Task InvokeAsync(Func<Task> work) => Dispatcher.Invoke(work);

    // MAUI's setters for these are internal: the platform's own startup calls them.
    private static void SetInternal(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [implementation]);
}
