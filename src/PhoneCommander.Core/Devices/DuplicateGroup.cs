/*
 * Groups device items and computes the bytes they waste.
 */
namespace PhoneCommander.Core.Devices;

public sealed record DuplicateGroup(IReadOnlyList<DeviceItem> Items)
{
    /// <summary>
    /// Uses Items[0]'s size: three 100-byte items give 200, fewer than two give 0.
    /// </summary>
    public long WastedBytes => Items.Count > 1
        ? Items[0].SizeBytes * (Items.Count - 1)
        : 0;
}
