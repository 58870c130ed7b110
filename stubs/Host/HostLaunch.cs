// Stand-in for the Windows host: Launcher, Browser and Share. There is no shell to hand things to,
// so each prints what it would open or share and reports success.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace DalroTo.Host;

internal sealed class HostLauncher : ILauncher
{
    /// <summary>
    /// This stub treats every URI as openable and only prints it, returning true; MAUI's Launcher
    /// asks the system and hands the URI to the app registered for it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"[host] open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine($"[host] open file {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

internal sealed class HostBrowser : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Console.WriteLine($"[host] browser {uri}");
        return Task.FromResult(true);
    }
}

internal sealed class HostShare : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"[host] share \"{request.Title}\": {string.Join(" ", new[] { request.Subject, request.Text, request.Uri }.Where(s => !string.IsNullOrEmpty(s)))}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Console.WriteLine($"[host] share \"{request.Title}\": {request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        Console.WriteLine($"[host] share \"{request.Title}\": {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");
        return Task.CompletedTask;
    }
}
