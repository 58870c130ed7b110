using System;
using System.Diagnostics;
using System.IO;

namespace DalroTo.WinUI;

/// <summary>
/// "Запускать вместе с Windows" — задачей планировщика, срабатывающей при входе пользователя.
/// Командой DalroTo.exe --tray приложение стартует свёрнутым в трей, а запуск с наивысшими
/// привилегиями избавляет от диалога подтверждения.
/// </summary>
public static class DesktopAutostart
{
	const string TaskName = "Doberman";

	/// <summary>Действительно ли задача на месте. Сверяется с планировщиком при каждом обращении.</summary>
	public static bool IsEnabled => Run("/query", $"/tn \"{TaskName}\"") == 0;

	/// <param name="enabled">Завести задачу или снести.</param>
	/// <returns>Получилось ли.</returns>
	public static bool Set(bool enabled)
	{
		// Deletion counts as success when schtasks reports an error but a fresh query finds no
		// task, so deleting an absent task returns true.
		if (!enabled)
			return Run("/delete", $"/tn \"{TaskName}\" /f") == 0
				// Нечего было удалять — значит цель достигнута.
				|| !IsEnabled;

		// ProcessPath can be null, so the fallback builds the path from the base directory; the
		// task then starts that file at every logon.
		string exe = Environment.ProcessPath
			?? Path.Combine(AppContext.BaseDirectory, "DalroTo.exe");
		// /f — перезаписать, если задача есть; путь обязательно в кавычках (в нём бывают пробелы).
		return Run("/create", $"/tn \"{TaskName}\" /tr \"\\\"{exe}\\\" {DesktopShell.TrayArgument}\" " +
			$"/sc onlogon /rl highest /f") == 0;
	}

	/// <summary>
	/// Returns the schtasks exit code, where zero means success; a missing process, a timeout or an
	/// exception all give -1.
	/// </summary>
	static int Run(string verb, string arguments)
	{
		try
		{
			var startInfo = new ProcessStartInfo("schtasks.exe", verb + " " + arguments)
			{
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using Process process = Process.Start(startInfo)!;
			if (process is null)
				return -1;
			// Waits at most five seconds, so a hung schtasks makes IsEnabled and Set read as
			// failure rather than blocking the caller.
			process.WaitForExit(5000);
			return process.HasExited ? process.ExitCode : -1;
		}
		catch (System.Exception)
		{
			// schtasks отсутствует или не отвечает — для пользователя это «не получилось».
			return -1;
		}
	}
}
