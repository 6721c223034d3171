/*
 * Holds the phone pane: the provider, the header info, the files from a full scan, and the
 * filtered rows. RefreshAsync connects if needed, reads the info and scans from the root on a pool
 * thread. It keeps the result only if the provider was not switched in the meantime. Fill then
 * rebuilds Entries from the cached files and the current filter, sorted by path. Downloads,
 * uploads, deletes and reads go through the current provider, using the phone item behind a row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;
using PhoneCommander.Desktop.Localization;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>The phone pane: every file of the phone from its root, filtered by kind, and a header from <see cref="DeviceInfo"/>.</summary>
public partial class DevicePaneViewModel : ViewModelBase
{
    /// <summary>
    /// The full scan result. Filters work on this cached list, so changing the filter needs no
    /// rescan.
    /// </summary>
    private IReadOnlyList<DeviceItem> _files = Array.Empty<DeviceItem>();
    private DeviceFilter _filter = DeviceFilter.All;

    /// <summary>
    /// Setting Info also notifies Title, Details and StorageText, since all three are derived from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Details), nameof(StorageText))]
    private DeviceInfo? _info;

    [ObservableProperty] private bool _isConnecting;

    public DevicePaneViewModel(IDeviceProvider provider)
    {
        Provider = provider;
        // The header texts read Loc, so they are re-raised whenever the language changes.
        Loc.Instance.LanguageChanged += () =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Details));
            OnPropertyChanged(nameof(StorageText));
        };
    }

    public IDeviceProvider Provider { get; private set; }
    public ObservableCollection<PaneEntry> Entries { get; } = new();
    public bool SupportsUpload => Provider.SupportsUpload;
    public string? UploadFolder => Provider.UploadFolder;

    public string Title => Info?.DisplayName ?? Loc.Instance["device.none"];

    /// <summary>Model and battery, e.g. "Pixel 8 · 80% (charging)".</summary>
    public string Details
    {
        get
        {
            if (Info is null) return string.Empty;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Info.Model)) parts.Add(Info.Model);
            // The battery part appears only when a level is reported. The charging suffix needs
            // IsCharging to be true; null counts as not charging.
            if (Info.BatteryLevelPercent is int battery)
                parts.Add(Loc.Instance.F("dev.battery", battery) + (Info.IsCharging == true ? " " + Loc.Instance["dev.charging"] : string.Empty));
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Shown only when both free and total storage are known. For example, 2147483648 free and
    /// 137438953472 total give "2 GB", the localized word, then "/ 128 GB".
    /// </summary>
    public string StorageText => Info is { FreeStorageBytes: long free, TotalStorageBytes: long total }
        ? $"{SizeFormatter.ToHuman(free)} {Loc.Instance["storage.free"]} / {SizeFormatter.ToHuman(total)}"
        : string.Empty;

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>Moves the pane to another connection and loads it.</summary>
    public async Task SwitchProviderAsync(IDeviceProvider provider)
    {
        Provider = provider;
        OnPropertyChanged(nameof(Provider));
        OnPropertyChanged(nameof(SupportsUpload));
        OnPropertyChanged(nameof(UploadFolder));
        await RefreshAsync();
    }

    /// <summary>Connects first when not yet connected, then reads the phone's identity and files.</summary>
    public async Task RefreshAsync()
    {
        // The provider is captured so the result can be checked against Provider after the awaits.
        var provider = Provider;
        IsConnecting = true;
        try
        {
            if (!provider.IsConnected) await provider.ConnectAsync();
            // If connecting failed, there is no info, so no scan runs and the file list stays
            // empty.
            var info = provider.IsConnected ? await provider.GetInfoAsync() : null;
            var files = info is null
                ? Array.Empty<DeviceItem>()
                : await Task.Run(() => DeviceScanner.ScanFilesAsync(provider, null, null, default));
            // A switch while loading wins: the older result is dropped.
            if (!ReferenceEquals(provider, Provider)) return;
            Info = info;
            _files = files;
        }
        catch
        {
            // A failure clears the pane too, but only while this provider is still the current
            // one.
            if (!ReferenceEquals(provider, Provider)) return;
            Info = null;
            _files = Array.Empty<DeviceItem>();
        }
        finally
        {
            IsConnecting = false;
        }
        // Fill sits after the finally block, so a stale result that returned early never reaches
        // it.
        Fill();
    }

    public void SelectFilter(DeviceFilter filter)
    {
        _filter = filter;
        Fill();
    }

    public async Task DownloadToAsync(PaneEntry entry, string path, IProgress<long>? progress, CancellationToken ct)
    {
        await using var source = await Provider.OpenReadAsync(ItemOf(entry), ct);
        // File.Create overwrites any existing file at the path.
        await using var target = File.Create(path);
        await StreamCopy.CopyAsync(source, target, progress, ct);
    }

    public async Task UploadAsync(string localPath, string name, IProgress<long>? progress, CancellationToken ct)
    {
        await using var source = File.OpenRead(localPath);
        // A null UploadFolder is sent as the root, "".
        await Provider.UploadAsync(source, UploadFolder ?? string.Empty, name, progress, ct);
    }

    /// <summary>
    /// ItemOf throws for PC rows, which carry no phone item.
    /// </summary>
    public Task DeleteAsync(PaneEntry entry) => Provider.DeleteAsync(ItemOf(entry));

    public Task<Stream> OpenReadAsync(PaneEntry entry) => Provider.OpenReadAsync(ItemOf(entry));

    private static DeviceItem ItemOf(PaneEntry entry) =>
        entry.Item ?? throw new InvalidOperationException("Not a phone file: " + entry.Name);

    private void Fill()
    {
        Entries.Clear();
        // The scan holds only files. All keeps every one of them; Photo and Video match by kind.
        // Rows are sorted by path, ignoring case.
        foreach (var file in _files.Where(f => _filter switch
                 {
                     DeviceFilter.Photo => f.Kind == DeviceItemKind.Photo,
                     DeviceFilter.Video => f.Kind == DeviceItemKind.Video,
                     _ => true
                 }).OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            Entries.Add(PaneEntry.FromDevice(file));
    }
}
