using System.IO;
using System.Text.Json;
using DalroTo.Models;
using Microsoft.Maui.Storage;

namespace DalroTo.Services;

/// <summary>
/// Серверы, которые пользователь добавил сам по ссылке. Хранятся отдельно от кэша кабинета;
/// один профиль (ProxyLink.ProfileKey) — одна запись.
/// </summary>
public sealed class LocalServerStore
{
    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "imported_servers.json");

    public List<ServerModel> Load()
    {
        List<ServerModel> servers;
        try
        {
            servers = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<ServerModel>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch
        {
            servers = [];
        }
        // IsImported is not serialized: everything in this file is imported.
        servers.ForEach(s => s.IsImported = true);
        return servers;
    }

    /// <summary>Adds the server unless one with the same profile is stored.</summary>
    public void Add(ServerModel server)
    {
        var servers = Load();
        if (servers.Any(s => s.Key == server.Key))
            return;
        servers.Add(server);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(servers));
    }

    /// <summary>Drops the stored server with the same profile.</summary>
    public void Remove(ServerModel server) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Load().Where(s => s.Key != server.Key).ToList()));
}
