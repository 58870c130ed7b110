/*
 * Drives the connect screen from MainViewModel state: an animated ring, a speed graph and, on
 * WinUI, a row of quick server chips built from the catalog. The constructor wires the drawables
 * and subscribes to view-model events. OnAppearing starts a 66 ms timer that animates the ring,
 * and OnDisappearing stops it. Relevant view-model property changes funnel into ApplyState, which
 * pushes values into the drawables and redraws them. Width changes switch the layout between
 * side-by-side and stacked.
 */
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using DalroTo.Controls;
using DalroTo.Models;
using DalroTo.ViewModels;

namespace DalroTo.Views;

public partial class ConnectPage : ContentPage
{
	private readonly MainViewModel _vm;
	private readonly RingDrawable _ring = new();
	private readonly SpeedGraphDrawable _graph = new();
	private IDispatcherTimer? _sweep;
	/// <summary>
	/// Tick counter cycling 0–44 that sets the glow phase.
	/// </summary>
	private int _breath;
	/// <summary>
	/// Null until the first size change, so the first measurement always applies a layout.
	/// </summary>
	private bool? _wide;

	public ConnectPage(MainViewModel vm)
	{
		InitializeComponent();
		BindingContext = _vm = vm;
		RingView.Drawable = _ring;
		GraphView.Drawable = _graph;
		// The graph is handed the view model's download and upload histories to draw from.
		_graph.Down = _vm.DownHistory;
		_graph.Up = _vm.UpHistory;
		_vm.PropertyChanged += OnVmChanged;
		_vm.StatsUpdated += OnStatsUpdated;
		var show = Microsoft.Maui.Storage.Preferences.Default.Get("ShowSpeedGraph", false);
		ShowGraph(show);
		ReadyGrid.SizeChanged += OnReadyGridSizeChanged;
		// На десктопе библиотека серверов — прямо на главной
		if (DeviceInfo.Platform == DevicePlatform.WinUI)
		{
			QuickBlock.IsVisible = true;
			_vm.Catalog.Servers.CollectionChanged += OnServersChanged;
			_vm.Catalog.SelectionChanged += OnSelectionChanged;
			MainScroll.SizeChanged += OnSizeChanged;
			FillQuickCountries();
		}
		// Pushes current state into the ring and graph so they are correct before the first tick.
		ApplyState();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		_vm.Catalog.RefreshAsync(autoSelect: true);
		_vm.TryAutoConnectAsync();
		// 15 FPS таймер анимации: свип, дыхание, спиннер
		_sweep ??= Dispatcher.CreateTimer();
		_sweep.Interval = TimeSpan.FromMilliseconds(66);
		// Removing before adding keeps repeated appearances from stacking handlers on the reused
		// timer.
		_sweep.Tick -= OnSweepTick;
		_sweep.Tick += OnSweepTick;
		_sweep.Start();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		_sweep?.Stop();
	}

	private void OnSweepTick(object? sender, EventArgs e)
	{
		// At 4.8° per tick a turn takes 75 ticks (about 4.95 s); at 18° it takes 20 ticks (1.32
		// s).
		_ring.SweepAngle = (_ring.SweepAngle + (_vm.IsConnecting ? 18f : 4.8f)) % 360f; // полн. оборот: ~5 с ready / 1.3 с connecting
		_ring.Spinning = _vm.IsConnecting;
		_breath = (_breath + 1) % 45; // дыхание ~3 с
		// The glow stays in 0..1, peaks near tick 11 and is forced to 0 when disconnected.
		_ring.Glow = _vm.IsConnected ? (0.5f + 0.5f * MathF.Sin(_breath / 45f * 2f * MathF.PI)) : 0f;
		RingView.Invalidate();
	}

	private void OnReadyGridSizeChanged(object? sender, EventArgs e)
	{
		bool wide = ReadyGrid.Width >= 860; // десктоп: кольцо | информация; телефон: стопкой
		// Columns are rebuilt only when the breakpoint is crossed, not on every resize.
		if (_wide == wide)
			return;
		_wide = wide;
		ReadyGrid.ColumnDefinitions.Clear();
		ReadyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		if (wide)
			ReadyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		// Narrow layout puts the info block under the ring in row 1, column 0; wide puts it beside
		// the ring in row 0, column 1.
		Grid.SetRow(InfoBlock, wide ? 0 : 1);
		Grid.SetColumn(InfoBlock, wide ? 1 : 0);
		RingBlock.VerticalOptions = InfoBlock.VerticalOptions = wide ? LayoutOptions.Center : LayoutOptions.Start;
		RingHost.WidthRequest = RingHost.HeightRequest = wide ? 320 : 236;
		CenterVertically();
	}

	private void CenterVertically()
	{
		TopSpacer.IsVisible = _wide == true;
		if (_wide != true)
			return;
		// только число пишется во время разметки, пересчёт в размер — на холостом проходе
		Dispatcher.Dispatch(() => TopSpacer.HeightRequest = Math.Max(0, (MainScroll.Height - ReadyGrid.Height) / 2 - 40));
	}

	private void FillQuickCountries()
	{
		var cat = _vm.Catalog;
		QuickCountries.Children.Clear();
		QuickCountries.Children.Add(QuickChip("Авто", null, "zap", cat.AutoServer,
			() => cat.UseAutoServer()));
		// Imported servers sort last; other countries follow the smallest SortOrder among their
		// servers.
		foreach (var group in cat.Servers.GroupBy(s => s.CountryKey)
				.OrderBy(g => g.Key == ServerModel.ImportedCountry ? 1 : 0).ThenBy(g => g.Min(s => s.SortOrder)))
		{
			var entries = group.ToList();
			// A chip is highlighted when its country is selected, or when one of its servers was
			// picked directly with auto off and no country chosen.
			bool chosen = cat.SelectedCountry == group.Key
				|| (cat is { AutoServer: false, SelectedCountry: null } && cat.SelectedServer is ServerModel sel && entries.Contains(sel));
			string? flag = entries.Select(e => e.Icon).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i));
			QuickCountries.Children.Add(QuickChip(group.Key, flag, null, chosen,
				// одна точка страны — подключаемся сразу; несколько — выбор идёт в библиотеке (как с телефона)
				() => { if (entries.Count == 1) cat.Select(entries[0], connect: true); else cat.SelectCountry(group.Key); }));
		}
	}

	private View QuickChip(string title, string? flag, string? icon, bool chosen, Action select)
	{
		var row = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
		if (flag != null)
			row.Add(new FlagView { Emoji = flag, FontSize = 16 });
		else if (icon != null)
			row.Add(new IconView { Icon = icon, Size = 15, Color = Res("Amber"), VerticalOptions = LayoutOptions.Center });
		row.Add(new Label { Text = title, FontSize = 13, VerticalOptions = LayoutOptions.Center,
			TextColor = chosen ? Res("Fur") : Res("FurDim"),
			FontFamily = chosen ? "OnestSemiBold" : "Onest" });
		var chip = new Border
		{
			Padding = new Thickness(14, 9),
			Margin = new Thickness(0, 0, 8, 8),
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
			BackgroundColor = chosen ? Color.FromArgb("#120A06") : Res("Ink2"),
			Stroke = chosen ? Res("Rust") : Res("Line"),
			Content = row,
		};
		chip.GestureRecognizers.Add(new TapGestureRecognizer
		{
			Command = new Command(async () =>
			{
				// If a tunnel is already up, picking a chip reconnects to the new selection.
				select();
				if (_vm.IsConnected)
					await _vm.ConnectToSelectionAsync();
			}),
		});
		return chip;
	}

	private static Color Res(string key)
		=> Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Color ?? Colors.Gray : Colors.Gray;

	private void OnStatsTapped(object sender, TappedEventArgs e)
		=> ShowGraph(!GraphView.IsVisible);

	private void ShowGraph(bool show)
	{
		GraphView.IsVisible = show;
		GraphToggle.Text = show ? "скрыть график" : "показать график";
		// The choice is saved so the constructor restores it next time the page is built.
		Microsoft.Maui.Storage.Preferences.Default.Set("ShowSpeedGraph", show);
		if (show)
			GraphView.Invalidate();
	}

	private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only these four properties affect the ring or graph; all other changes are ignored here.
		if (e.PropertyName is nameof(MainViewModel.RingProgress) or nameof(MainViewModel.AccentColor)
			or nameof(MainViewModel.IsConnected) or nameof(MainViewModel.DobermanTint))
			ApplyState();
	}

	private void ApplyState()
	{
		_ring.Progress = (float)_vm.RingProgress;
		_ring.ArcColor = _vm.AccentColor;
		DobermanImage.Opacity = _vm.IsConnected ? 1 : 0.55;
		_graph.Active = _vm.IsConnected;
		RingView.Invalidate();
		GraphView.Invalidate();
	}
}
