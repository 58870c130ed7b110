/*
 * Asynchronously supplies a read-only list of installed apps.
 */
namespace DalroTo.Interfaces;

public interface IInstalledApps
{
    Task<IReadOnlyList<InstalledApp>> GetAsync();
}
