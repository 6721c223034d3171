/*
 * Opens the first USB device that the PortableDevices manager reports, and runs most of the device
 * calls on the thread pool. Content is addressed by object id, so each listing stores path-to-id
 * pairs in a shared concurrent map. Reads, uploads and deletes resolve their paths through that
 * map and list the parent folder when a path is missing. Connecting to a different device clears
 * the map. Operations reach the device through the Device property, which throws when nothing has
 * been opened.
 */
using System.Collections.Concurrent;
using PhoneCommander.Core.Devices;
using PortableDevices;

namespace PhoneCommander.Devices.Wpd;

/// <summary>
/// The phone on the USB cable, through Windows Portable Devices. The first connected device is
/// used. WPD addresses content by object id, so the ids met while listing are kept per path.
/// </summary>
public sealed class WpdDeviceProvider : IDeviceProvider
{
    private readonly PortableDeviceManager _manager = new();
    private readonly ConcurrentDictionary<string, string> _ids = new();
    private PortableDevice? _device;

    /// <summary>
    /// The device must be opened and its id still among those currently reported, so unplugging
    /// turns this false without Close being called; every read enumerates the devices again.
    /// </summary>
    public bool IsConnected => _device?.DeviceId is { } id && _manager.GetDevices().Contains(id);
    public bool SupportsUpload => true;
    public string? UploadFolder => string.Empty;

    public Task<bool> IsDevicePresentAsync() => Task.Run(() => _manager.GetDevices().Length > 0);

    public Task<bool> ConnectAsync() => Task.Run(() =>
    {
        if (IsConnected) return true;
        var id = _manager.GetDevices().FirstOrDefault();
        if (id is null) return false;
        // The new device is opened before the old one is closed and the map cleared, so if Open
        // throws, the previous device and its ids stay in place.
        var device = new PortableDevice();
        device.Open(id);
        _device?.Close();
        _ids.Clear();
        _device = device;
        return true;
    });

    public Task<DeviceInfo?> GetInfoAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        if (!IsConnected) return null;
        var props = Device.GetDeviceProperties();
        var (capacity, free) = Device.GetStorageCapacity();
        return (DeviceInfo?)new DeviceInfo
        {
            // FriendlyName is read with the indexer, while every other property is optional and
            // may end up null.
            DisplayName = props["FriendlyName"],
            Model = props.GetValueOrDefault("Model"),
            SerialNumber = props.GetValueOrDefault("SerialNumber"),
            OsVersion = props.GetValueOrDefault("FirmwareVersion"),
            BatteryLevelPercent = int.TryParse(props.GetValueOrDefault("PowerLevel"), out var level) ? level : null,
            IsCharging = props.GetValueOrDefault("PowerSource") is { } source
                ? string.Equals(source, "AC", StringComparison.OrdinalIgnoreCase) : null,
            TotalStorageBytes = capacity,
            FreeStorageBytes = free
        };
    }, ct);

    public async Task<IReadOnlyList<DeviceItem>> ListAsync(string? folder, CancellationToken ct = default)
    {
        // Resolving the parent can itself list ancestors: an unknown "DCIM/Camera" lists "DCIM",
        // which first needs the id of "DCIM" and so lists the root.
        var parentId = await IdOfAsync(folder, ct);
        return await Task.Run(() => (IReadOnlyList<DeviceItem>)Device.EnumObjects(parentId).Select(o =>
        {
            var path = ItemKinds.Join(folder, o.Name);
            // Each listing overwrites the entries of the children it sees, so their ids stay
            // current.
            _ids[path] = o.ObjectId;
            return new DeviceItem
            {
                Name = o.Name, Path = path, IsDirectory = o.IsFolder, SizeBytes = o.Size,
                Modified = o.DateModified, Kind = ItemKinds.Of(o.Name, o.IsFolder)
            };
        }).ToList(), ct);
    }

    /// <summary>
    /// Only the id lookup is awaited; the stream is opened on the calling thread.
    /// </summary>
    public async Task<Stream> OpenReadAsync(DeviceItem item, CancellationToken ct = default) =>
        Device.OpenResourceStream(await IdOfAsync(item.Path, ct));

    public async Task UploadAsync(Stream source, string folder, string name, IProgress<long>? progress, CancellationToken ct = default)
    {
        var parentId = await IdOfAsync(folder, ct);
        await using (var target = Device.CreateObjectWithData(parentId, name))
            await StreamCopy.CopyAsync(source, target, progress, ct);
        // The new object's id is not known here, so the path's entry is dropped and the next
        // lookup lists the folder to learn it.
        _ids.TryRemove(ItemKinds.Join(folder, name), out _);
    }

    public async Task DeleteAsync(DeviceItem item)
    {
        Device.Delete(await IdOfAsync(item.Path, default));
        _ids.TryRemove(item.Path, out _);
    }

    /// <summary>
    /// Throws InvalidOperationException until ConnectAsync has opened a device.
    /// </summary>
    private PortableDevice Device => _device ?? throw new InvalidOperationException("No phone is connected.");

    /// <summary>The object id of a path; unknown paths are looked up by listing their parent.</summary>
    private async Task<string> IdOfAsync(string? path, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(path)) return PortableDevice.RootObjectId;
        if (_ids.TryGetValue(path, out var id)) return id;
        // Example: "DCIM/a.jpg" has its last slash at 4, so "DCIM" is listed; "a.jpg" has none, so
        // the root (null) is listed. A path still missing after that listing throws
        // FileNotFoundException.
        int slash = path.LastIndexOf('/');
        await ListAsync(slash < 0 ? null : path[..slash], ct);
        return _ids.TryGetValue(path, out id) ? id : throw new FileNotFoundException("Not on the phone: " + path);
    }
}
