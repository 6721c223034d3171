/*
 * Immutable record of a device's identity, storage and battery readings, built with object
 * initializers and init-only properties.
 */
namespace PhoneCommander.Core.Devices;

/// <summary>Hardware + software identity of the device.</summary>
public sealed record DeviceInfo
{
    /// <summary>
    /// DisplayName is the only required member; every other property is nullable and may stay
    /// unset, so callers must handle null.
    /// </summary>
    public required string DisplayName { get; init; }
    public string?         Model { get; init; }
    public string?         ProductType { get; init; }
    public string?         OsVersion { get; init; }
    public string?         SerialNumber { get; init; }
    public string?         Imei { get; init; }
    public long?           TotalStorageBytes { get; init; }
    public long?           FreeStorageBytes  { get; init; }
    public int?            BatteryLevelPercent { get; init; }
    public bool?           IsCharging { get; init; }
}
