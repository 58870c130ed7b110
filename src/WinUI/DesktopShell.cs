using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
#if WINDOWS
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using H.NotifyIcon;
using Window = Microsoft.UI.Xaml.Window;
using Color = Windows.UI.Color;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSubItem = Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
#endif
using DalroTo.ViewModels;
using DalroTo.Models;
using System;
using System.IO;
using System.Linq;
using DalroTo.Interfaces;
using DalroTo.Services;
using Command = Microsoft.Maui.Controls.Command;

namespace DalroTo.WinUI;

/// <summary>
/// Поведение окна Windows, которого у MAUI нет: своя раскраска заголовка, трей, «закрыть = в трей».
///
/// H.NotifyIcon вместо System.Windows.Forms.NotifyIcon: WinForms на net9.0-windows тянул бы
/// второй UI-фреймворк в один процесс. Меню трея — WinUI-флайаут.
///
/// Закрытие прячет окно; выход — только из трея, командой.
/// </summary>
public static class DesktopShell
{
	public const string TrayArgument = "--tray";
#if WINDOWS

	// Glyph'ы трея (Segoe Fluent Icons).
	const string GlyphShield = "\uEA18";
	const string GlyphPower = "\uE7E8";
	const string GlyphGlobe = "\uE774";
	const string GlyphOpen = "\uE8A7";
	const string GlyphHelp = "\uE897";
	const string GlyphExit = "\uE711";

	static TaskbarIcon? _tray;
	static MenuFlyoutItem? _statusItem;
	static MenuFlyoutItem? _toggleItem;
	static MenuFlyoutSubItem? _countriesItem;
	/// <summary>
	/// Set only by Exit; while it is true the Closing handler lets the window really close instead
	/// of hiding it.
	/// </summary>
	static bool _exiting;
	/// <summary>
	/// Lets the "still running" balloon show only once per process, on the first close to the tray.
	/// </summary>
	static bool _hintShown;

	public static void Attach(Window window)
	{
		// Иконка окна — из appicon.ico рядом с приложением, если он есть.
		AppWindow appWindow = window.AppWindow;
		string icon = Path.Combine(AppContext.BaseDirectory, "appicon.ico");
		if (File.Exists(icon))
			appWindow.SetIcon(icon);
		PaintTitleBar(appWindow.TitleBar);

		// Closing, а не Destroying: звать Close из его обработчика = рекурсия.
		appWindow.Closing += (_, args) =>
		{
			// During exit the close must go through, or Quit would be cancelled and the window
			// only hidden.
			if (_exiting)
				return;
			args.Cancel = true;
			appWindow.Hide();
			// The tray does not exist yet on the first close if CreateTray has not run; the hint
			// is then skipped and stays available.
			if (!_hintShown && _tray is not null)
			{
				_hintShown = true;
				_tray.ShowNotification(
					"Doberman работает",
					"Защита остаётся включённой. Открыть — значок у часов.");
			}
		};

		// The tray is built before a --tray start hides the window, so the hidden app is still
		// reachable from the icon.
		CreateTray(appWindow, icon);
		// The show signal arrives on a background thread, so the window is touched only through
		// the main thread.
		DesktopSingleInstance.ShowRequested += () => MainThread.BeginInvokeOnMainThread(() => Show(appWindow));

		if (Environment.GetCommandLineArgs().Contains(TrayArgument))
			appWindow.Hide();
	}

	// Заголовок и системные кнопки — в цветах приложения.
	static void PaintTitleBar(AppWindowTitleBar bar)
	{
		Color ink = Color.FromArgb(255, 4, 4, 5);         // #040405
		Color hover = Color.FromArgb(255, 26, 26, 32);    // #1A1A20
		Color text = Color.FromArgb(255, 238, 237, 234);  // #EEEDEA
		Color muted = Color.FromArgb(255, 131, 130, 139); // #83828B

		bar.BackgroundColor = ink;
		bar.InactiveBackgroundColor = ink;
		bar.ForegroundColor = text;
		bar.InactiveForegroundColor = muted;

		bar.ButtonBackgroundColor = ink;
		bar.ButtonInactiveBackgroundColor = ink;
		bar.ButtonForegroundColor = text;
		bar.ButtonInactiveForegroundColor = muted;
		bar.ButtonHoverBackgroundColor = hover;
		bar.ButtonHoverForegroundColor = text;
		bar.ButtonPressedBackgroundColor = hover;
	}

	static void CreateTray(AppWindow appWindow, string icon)
	{
		_statusItem = Item("Защита выключена", GlyphShield, () => Show(appWindow));
		_toggleItem = Item("Включить защиту", GlyphPower, Toggle);
		_countriesItem = new MenuFlyoutSubItem { Text = "Страна", Icon = Glyph(GlyphGlobe) };

		var menu = new MenuFlyout();
		menu.Items.Add(_statusItem);
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(_toggleItem);
		menu.Items.Add(_countriesItem);
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(Item("Открыть Doberman", GlyphOpen, () => Show(appWindow)));
		menu.Items.Add(Item("Поддержка", GlyphHelp, () => Main?.SupportCommand.Execute(null)));
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(Item("Выход", GlyphExit, Exit));

		_tray = new TaskbarIcon
		{
			ToolTipText = "Doberman — защита выключена",
			ContextMenuMode = ContextMenuMode.PopupMenu,
			ContextFlyout = menu,
			LeftClickCommand = new Command(() => Show(appWindow)),
			NoLeftClickDelay = true
		};
		if (File.Exists(icon))
			_tray.IconSource = new BitmapImage(new Uri(icon));

		// Creates the icon at once, since the TaskbarIcon is not placed in any visual tree that
		// would create it.
		_tray.ForceCreate();

		// Новое подключение может прийти откуда угодно — из окна, из трея, из автоподключения.
		IVpnService? vpnService = Services?.GetService<IVpnService>();
		if (vpnService is not null)
			vpnService.RunningChanged += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);

		ServerCatalogService? serverCatalog = Services?.GetService<ServerCatalogService>();
		if (serverCatalog is not null)
		{
			serverCatalog.SelectionChanged += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);
			serverCatalog.Servers.CollectionChanged += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);
		}
		Refresh();
	}

	/// <summary>Обновляет подсказку трея и пункты меню под текущее состояние.</summary>
	static void Refresh()
	{
		MainViewModel? viewModel = Main;
		ServerCatalogService? catalog = Services?.GetService<ServerCatalogService>();
		// With no view model the state reads as off, so the tray never claims protection it cannot
		// confirm.
		bool running = viewModel?.IsConnected ?? false;
		string? place = viewModel?.LocationTitle;
		if (_tray is not null)
			_tray.ToolTipText = running
				? "Doberman — защита включена · " + place
				: "Doberman — защита выключена";
		if (_statusItem is not null)
			_statusItem.Text = running
				? "● Защита включена · " + place
				: "○ Защита выключена";
		if (_toggleItem is not null)
			_toggleItem.Text = running ? "Выключить защиту" : "Включить защиту";
		if (_countriesItem is not null && catalog is not null)
			FillCountries(_countriesItem, catalog);
	}

	/// <summary>Пересобирает подменю стран.</summary>
	static void FillCountries(MenuFlyoutSubItem menu, ServerCatalogService catalog)
	{
		// The submenu is rebuilt from scratch on every refresh, so check marks always match the
		// catalog.
		menu.Items.Clear();
		menu.Items.Add(Choice("Автовыбор", catalog.AutoServer, catalog.UseAutoServer));
		// Серверы группируются по странам; добавленные пользователем — последними,
		// остальные в порядке каталога.
		var groups = catalog.Servers.GroupBy(s => s.CountryKey)
			.OrderBy(g => g.Key == ServerModel.ImportedCountry ? 1 : 0)
			.ThenBy(g => g.Min(s => s.SortOrder));
		foreach (var group in groups)
		{
			var entries = group.ToList();
			// Отмечена выбранная страна либо группа, где лежит выбранный сервер.
			bool chosen = catalog.SelectedCountry == group.Key
				|| (catalog is not null && !catalog.AutoServer && catalog.SelectedCountry is null && entries.Contains(catalog.SelectedServer!));
			menu.Items.Add(Choice(group.Key, chosen, () =>
			{
				// A single-server country selects that server directly with an immediate connect;
				// larger groups select the whole country.
				if (entries.Count == 1)
				{
					catalog.Select(entries[0], connect: true);
					return;
				}
				// Несколько серверов — выбирается страна целиком.
				catalog.SelectCountry(group.Key);
			}));
		}
	}

	/// <summary>Пункт выбора, отмечаемый галкой.</summary>
	static ToggleMenuFlyoutItem Choice(string text, bool isChecked, Action select) => new()
	{
		Text = text,
		IsChecked = isChecked,
		Command = new Command(() => MainThread.BeginInvokeOnMainThread(async () =>
		{
			// The selection runs before ConnectToSelectionAsync so the connection uses the new
			// choice.
			select();
			MainViewModel? viewModel = Main;
			if (viewModel is not null)
				await viewModel.ConnectToSelectionAsync();
		}))
	};

	static MenuFlyoutItem Item(string text, string glyph, Action click) => new()
	{
		Text = text,
		Icon = Glyph(glyph),
		// Команда Flyout'а может прийти вне UI-потока; бить по окну напрямую оттуда — падать.
		Command = new Command(() => MainThread.BeginInvokeOnMainThread(click))
	};

	static FontIcon Glyph(string glyph) => new() { Glyph = glyph };

	static void Show(AppWindow appWindow)
	{
		appWindow.Show();
		// Свернутое окно Show не разворачивает.
		if (appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
			presenter.Restore();
	}

	static void Toggle() => Main?.ConnectCommand.Execute(null);

	static void Exit()
	{
		// Set first so the Closing handler raised by Quit lets the window go.
		_exiting = true;
		(Services?.GetService<IVpnService>() as WindowsVpnService)?.StopOnExit();
		// The icon is disposed before the process ends so it does not linger in the notification
		// area.
		_tray?.Dispose();
		Microsoft.Maui.Controls.Application.Current?.Quit();
		// Завершить процесс наверняка.
		Environment.Exit(0);
	}

	static MainViewModel? Main => Services?.GetService<MainViewModel>();

	static IServiceProvider? Services => Microsoft.Maui.IPlatformApplication.Current?.Services;
#endif
}
