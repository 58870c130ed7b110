namespace DalroTo.Services;

/// <summary>
/// What the home screen should do.
/// </summary>
public enum HomeState
{
    /// <summary>
    /// Each state selects what the home screen shows; only Ready has servers to connect to.
    /// </summary>
    Guest,
    DeviceLimit,
    NoSubscription,
    Ready,
    Offline,
    /// <summary>
    /// The subscription's server list came back empty: connecting has nowhere to go.
    /// </summary>
    NoLocations
}
