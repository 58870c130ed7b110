using DalroTo.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalroTo.WinUI;

/// <summary>
/// На Windows раздельное туннелирование не реализовано — список приложений всегда пуст.
/// </summary>
public sealed class NoInstalledApps : IInstalledApps
{
	/// <summary>
	/// An empty, already completed result: callers receive a list and not null, and nothing awaits
	/// real work.
	/// </summary>
	public Task<IReadOnlyList<InstalledApp>> GetAsync() =>
		Task.FromResult<IReadOnlyList<InstalledApp>>(System.Array.Empty<InstalledApp>());
}
