namespace PhoneCommander.Core.Devices;

/// <summary>One phone connection (USB or network). Paths are '/'-separated; null or "" is the device root.</summary>
public interface IDeviceProvider
{
    bool IsConnected { get; }
    bool SupportsUpload { get; }
    /// <summary>Where uploads go: null = the device takes no uploads, "" = its root.</summary>
    string? UploadFolder { get; }

    Task<bool> IsDevicePresentAsync();
    /// <summary>Connects to the phone; harmless when already connected.</summary>
    Task<bool> ConnectAsync();
    Task<DeviceInfo?> GetInfoAsync(CancellationToken ct = default);
    Task<IReadOnlyList<DeviceItem>> ListAsync(string? folder, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(DeviceItem item, CancellationToken ct = default);
    Task UploadAsync(Stream source, string folder, string name, IProgress<long>? progress, CancellationToken ct = default);
    Task DeleteAsync(DeviceItem item);
}
