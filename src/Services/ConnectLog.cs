using Microsoft.Maui.Storage;

namespace DalroTo.Services;

// Log of the most recent VPN connection attempts, kept in memory and appended to a file
// so failures can be diagnosed on the device.
public static class ConnectLog
{
    private const int Capacity = 80;
    private static readonly object Gate = new();
    private static readonly List<string> Entries = new();

    public static void Add(string message)
    {
        lock (Gate)
        {
            Entries.Add($"{DateTime.Now:HH:mm:ss} {message}");
            // Keeps the newest 80 lines; older ones are removed from the front.
            if (Entries.Count > Capacity)
                Entries.RemoveRange(0, Entries.Count - Capacity);
        }
        // Called outside the first lock because the file append takes the same lock again.
        AppendToFile("connect.log", message);
    }

    public static void AppendToFile(string name, string message)
    {
        try
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, name);
            lock (Gate)
            {
                // Once the file passes 512 KB it is deleted and restarted rather than trimmed.
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // логирование никогда не должно ломать основной процесс
        }
    }

    public static string[] Lines()
    {
        // Returns a copy so callers can read it while other threads keep adding.
        lock (Gate) return Entries.ToArray();
    }
}
