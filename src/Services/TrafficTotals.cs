namespace DalroTo.Services;

/// <summary>Cumulative upload and download bytes of the running session.</summary>
public readonly record struct TrafficTotals(long Uplink, long Downlink);
