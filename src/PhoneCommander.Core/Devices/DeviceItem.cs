/*
 * Init-only record for one listed entry; Name and Path must be set when it is created.
 */
namespace PhoneCommander.Core.Devices;

/// <summary>A single file or folder on the device.</summary>
public sealed record DeviceItem
{
    public required string Name         { get; init; }
    public required string Path         { get; init; }
    public bool            IsDirectory  { get; init; }
    public long            SizeBytes    { get; init; }
    public DateTimeOffset? Modified     { get; init; }
    /// <summary>
    /// Kind is Other unless an initializer sets it.
    /// </summary>
    public DeviceItemKind  Kind         { get; init; } = DeviceItemKind.Other;
}
