// Stand-in for the Windows host: AppInfo, DeviceInfo (WinUI, desktop), DeviceDisplay,
// Connectivity and HapticFeedback, read from this machine where it can tell.
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;

namespace DalroTo.Host;

internal sealed class HostAppInfo : IAppInfo
{
    private static readonly AssemblyName App = typeof(DalroTo.Services.ApiConfig).Assembly.GetName();

    public string PackageName => App.Name!;

    // The csproj's ApplicationTitle.
    public string Name => "Doberman";

    public Version Version => App.Version ?? new Version(1, 0);

    public string VersionString => Version.ToString(3);

    public string BuildString => Math.Max(0, Version.Build).ToString();

    public void ShowSettingsUI() => Console.WriteLine("[host] open the app settings");

    // The stand-in has no system theme; App sets its own.
    public AppTheme RequestedTheme => AppTheme.Unspecified;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => Dmi("product_name");

    public string Manufacturer => Dmi("sys_vendor");

    public string Name => Environment.MachineName;

    public string VersionString => Environment.OSVersion.Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    // It stands in for the Windows host.
    public DevicePlatform Platform => DevicePlatform.WinUI;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;

    // The machine's maker and model, as Linux gives them; empty where unknown.
    private static string Dmi(string name)
    {
        try { return File.ReadAllText("/sys/class/dmi/id/" + name).Trim(); }
        catch (Exception) { return string.Empty; }
    }
}

/// <summary>The stand-in's screen: 1920×1080 at density 1.</summary>
internal sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }

    public DisplayInfo MainDisplayInfo { get; } =
        new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);

    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class HostConnectivity : IConnectivity
{
    private static IEnumerable<NetworkInterface> Up() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        Up().Select(n => n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => ConnectionProfile.WiFi,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => ConnectionProfile.Ethernet,
            _ => ConnectionProfile.Unknown,
        }).Distinct().ToList();

    public NetworkAccess NetworkAccess => Up().Any() ? NetworkAccess.Internet : NetworkAccess.Local;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>A desktop has no vibration motor.</summary>
internal sealed class HostHapticFeedback : IHapticFeedback
{
    public bool IsSupported => false;

    public void Perform(HapticFeedbackType type = HapticFeedbackType.Click)
    {
    }
}
