using System;
using System.Linq;
using System.Threading;

namespace DalroTo.WinUI;

/// <summary>
/// Одиночный запуск. Второй запуск будит первый и выходит; с --tray — молча,
/// иначе автозапуск открыл бы лишнее окно при входе в Windows.
/// </summary>
public static class DesktopSingleInstance
{
	// Mutex обязан прожить весь процесс — иначе сборщик мусора возьмет и освободит его.
	static Mutex? _mutex;
	static EventWaitHandle? _show;

	/// <summary>Повторный запуск попросил показать окно.</summary>
	public static event Action? ShowRequested;

	public static void EnsureFirstOrExit()
	{
		// Owns the mutex on creation; first is false when another process in this session already
		// holds it.
		_mutex = new Mutex(true, @"Local\DalroTo.Instance", out bool first);
		// An auto-reset event: each Set wakes the waiting thread once and resets, so one launch
		// gives one show request.
		_show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DalroTo.Show");
		if (!first)
		{
			// Ручной запуск второй копии показывает окно первой; автозапуску окно не нужно.
			if (!Environment.GetCommandLineArgs().Contains(DesktopShell.TrayArgument))
				_show.Set();
			// The second copy exits right after signalling and never reaches the thread below.
			Environment.Exit(0);
		}

		new Thread(() =>
		{
			while (_show.WaitOne())
				ShowRequested?.Invoke();
		})
		{
			// A background thread, so the endless wait does not keep the process alive on exit.
			IsBackground = true,
			Name = "Doberman show-window"
		}.Start();
	}
}
