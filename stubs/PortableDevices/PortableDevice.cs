// STAND-IN for the Windows Portable Devices (WPD) API, which exists only on Windows and talks to a
// real phone. Here a "device" is a folder: PHONECOMMANDER_WPD_DEVICES names a folder whose every
// subfolder is one connected phone (folder name = device id and friendly name), the subfolder's
// files are the phone's storage, and an optional device.properties (key=value lines) holds the
// device properties the phone reports (Model, SerialNumber, FirmwareVersion, PowerLevel,
// PowerSource). Object ids are opaque strings to callers; the root object is "DEVICE".
namespace PortableDevices;

/// <summary>Enumerates the connected devices.</summary>
public sealed class PortableDeviceManager
{
    public const string DevicesVariable = "PHONECOMMANDER_WPD_DEVICES";

    /// <summary>Ids of the devices plugged in right now.</summary>
    public string[] GetDevices()
    {
        var root = Environment.GetEnvironmentVariable(DevicesVariable);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return Array.Empty<string>();
        return Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;
    }

    internal static string FolderOf(string deviceId) =>
        Path.Combine(Environment.GetEnvironmentVariable(DevicesVariable) ?? string.Empty, deviceId);
}

/// <summary>One object of the device's content tree.</summary>
public sealed record PortableDeviceObject(string ObjectId, string Name, bool IsFolder, long Size, DateTime DateModified);

/// <summary>An opened device.</summary>
public sealed class PortableDevice
{
    public const string RootObjectId = "DEVICE";
    private const string PropertiesFile = "device.properties";
    private string? _folder;

    public string? DeviceId { get; private set; }

    public void Open(string deviceId)
    {
        var folder = PortableDeviceManager.FolderOf(deviceId);
        if (!Directory.Exists(folder)) throw new IOException($"Device {deviceId} is not connected.");
        DeviceId = deviceId;
        _folder = folder;
    }

    public void Close() => _folder = DeviceId = null;

    /// <summary>The device's own properties; FriendlyName defaults to the device id.</summary>
    public IReadOnlyDictionary<string, string> GetDeviceProperties()
    {
        var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["FriendlyName"] = DeviceId! };
        var file = Path.Combine(Folder, PropertiesFile);
        if (File.Exists(file))
            foreach (var line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith('#')) props[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        return props;
    }

    /// <summary>Capacity and free space of the storage that holds the device's content.</summary>
    public (long Capacity, long FreeSpace) GetStorageCapacity()
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Folder))!);
        return (drive.TotalSize, drive.AvailableFreeSpace);
    }

    public IReadOnlyList<PortableDeviceObject> EnumObjects(string parentObjectId)
    {
        var dir = new DirectoryInfo(PathOf(parentObjectId));
        return dir.EnumerateFileSystemInfos()
            .Where(i => parentObjectId != RootObjectId || i.Name != PropertiesFile)
            .Select(i => new PortableDeviceObject(IdOf(i.FullName), i.Name, i is DirectoryInfo,
                i is FileInfo f ? f.Length : 0, i.LastWriteTime))
            .ToList();
    }

    public Stream OpenResourceStream(string objectId) => File.OpenRead(PathOf(objectId));

    /// <summary>Creates a file object under a folder object; the data is written to the returned stream.</summary>
    public Stream CreateObjectWithData(string parentObjectId, string name)
    {
        if (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || name is "." or "..") throw new ArgumentException("Invalid object name: " + name);
        return File.Create(Path.Combine(PathOf(parentObjectId), name));
    }

    public void Delete(string objectId)
    {
        var path = PathOf(objectId);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else File.Delete(path);
    }

    private string Folder => _folder is { } f && Directory.Exists(f) ? f : throw new IOException("The device is not connected.");

    private string IdOf(string fullPath) => Path.GetRelativePath(Folder, fullPath).Replace('\\', '/');

    private string PathOf(string objectId)
    {
        if (objectId == RootObjectId) return Folder;
        var path = Path.GetFullPath(Path.Combine(Folder, objectId));
        if (!path.StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar) || !Path.Exists(path))
            throw new FileNotFoundException("No such object: " + objectId);
        return path;
    }
}
