/*
 * Handles page events: redraws the graph on stats updates, rebuilds the quick country list when
 * servers or selection change, and recenters content on resize.
 */
using System.Collections.Specialized;

namespace DalroTo.Views;

public partial class ConnectPage : ContentPage
{
    private void OnStatsUpdated(object? sender, EventArgs e)
    {
        if (GraphView.IsVisible)
            GraphView.Invalidate();
    }

    private void OnServersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Queues the rebuild on the main thread, whichever thread raised the event.
        MainThread.BeginInvokeOnMainThread(FillQuickCountries);
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(FillQuickCountries);
    }

    private void OnSizeChanged(object? sender, EventArgs e) => CenterVertically();
}
