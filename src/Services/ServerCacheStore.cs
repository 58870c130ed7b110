using System.IO;
using System.Text.Json;
using DalroTo.Models;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

/// <summary>
/// Кэш серверов личного кабинета на диске: список серверов доступен сразу при запуске,
/// без явного обновления и без сети.
/// </summary>
public sealed class ServerCacheStore
{
    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "account_servers.json");

    public List<ServerModel> Load()
    {
        try
        {
            // A missing file, a JSON null or unreadable content all give an empty list, so startup
            // does not fail on the cache.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<ServerModel>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>Кэшируются только серверы кабинета; импортированные ключи сюда не попадают.</summary>
    public void Save(IEnumerable<ServerModel> servers)
    {
        try
        {
            // Each save replaces the whole file. Write errors are swallowed, so the previous file
            // may remain.
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(servers.Where(s => !s.IsImported).ToList()));
        }
        catch
        {
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch
        {
        }
    }
}
