namespace PhoneCommander.Core.Devices;

/// <summary>What a device item holds, for filtering and icons.</summary>
public enum DeviceItemKind
{
    Folder,
    Photo,
    Video,
    Music,
    Other
}
