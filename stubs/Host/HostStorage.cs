// Stand-in for the Windows host: Preferences, SecureStorage, FileSystem and Clipboard, kept as plain
// files in the DOBERMAN_DATA folder (on Windows: the app's settings container, the credential
// vault, LocalState and the system clipboard).
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace DalroTo.Host;

/// <summary>A string map kept in one JSON file, written through on every change.</summary>
internal sealed class JsonFileMap
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public JsonFileMap(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string? Get(string key)
    {
        lock (_values)
        {
            return _values.TryGetValue(key, out var v) ? v : null;
        }
    }

    public void Set(string key, string? value)
    {
        lock (_values)
        {
            if (value is null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
            Save();
        }
    }

    public bool Remove(string key)
    {
        lock (_values)
        {
            var removed = _values.Remove(key);
            Save();
            return removed;
        }
    }

    public void Clear()
    {
        lock (_values)
        {
            _values.Clear();
            Save();
        }
    }

    private void Save() =>
        File.WriteAllText(_path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
}

/// <summary>The app keeps strings, numbers and booleans, in the default shared name only.</summary>
internal sealed class HostPreferences : IPreferences
{
    private readonly JsonFileMap _map;

    public HostPreferences(string path) => _map = new JsonFileMap(path);

    public bool ContainsKey(string key, string? sharedName = null) => _map.Get(key) is not null;

    public void Remove(string key, string? sharedName = null) => _map.Remove(key);

    public void Clear(string? sharedName = null) => _map.Clear();

    public void Set<T>(string key, T value, string? sharedName = null) =>
        _map.Set(key, value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _map.Get(key) is { } raw
            ? (T)Convert.ChangeType(raw, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
}

internal sealed class HostSecureStorage : ISecureStorage
{
    private readonly JsonFileMap _map;

    public HostSecureStorage(string path) => _map = new JsonFileMap(path);

    public Task<string?> GetAsync(string key) => Task.FromResult(_map.Get(key));

    public Task SetAsync(string key, string value)
    {
        _map.Set(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _map.Remove(key);

    public void RemoveAll() => _map.Clear();
}

internal sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataFolder)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "AppData")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "Cache")).FullName;
    }

    public string CacheDirectory { get; }

    public string AppDataDirectory { get; }

    // The app package is the folder the app runs from.
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The clipboard is the file clipboard.txt: a user can put a link there to paste it.</summary>
internal sealed class HostClipboard : IClipboard
{
    private readonly string _path;

    public HostClipboard(string path) => _path = path;

    public bool HasText => File.Exists(_path) && new FileInfo(_path).Length > 0;

    public event EventHandler<EventArgs>? ClipboardContentChanged { add { } remove { } }

    public Task SetTextAsync(string? text) => File.WriteAllTextAsync(_path, text ?? string.Empty);

    public Task<string?> GetTextAsync() => Task.FromResult(HasText ? File.ReadAllText(_path) : null);
}
