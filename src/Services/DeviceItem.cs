/*
 * Immutable record of a device entry with creation and last-seen timestamps.
 */
using System.Text.Json.Serialization;

namespace DalroTo.Services;

public sealed record DeviceItem(Guid Id, string Name, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt, bool IsCurrent);
