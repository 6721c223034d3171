using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCommander.Devices.Lan;
using PhoneCommander.Devices.Wpd;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.Services;

namespace PhoneCommander.Desktop.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public LocalPaneViewModel LocalPane { get; }
    public DevicePaneViewModel DevicePane { get; }

    public PhoneCommander.Core.Devices.IDeviceProvider DefaultProvider { get; }
    public AppSettings Settings { get; } =
        AppSettings.Load();

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _convertStatus = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isPro;
    private LanCompanionProvider? _lan;
    // True between a user "disconnect" and adopting a new device. The auto-reconnect loop stays
    // away while set, so its 8-second probes can never reset the single-use offer window and ruin
    // a reconnect the user is trying to do right after pressing back/disconnect.
    private bool _userPreferUsb;
    private bool _autoStarted;
    // One connection-owner mutation at a time. Two writers racing here is exactly how the half
    // state arises: auto-reconnect adopts one companion while the user's manual connect overwrites
    // it with a different one, or switches back to USB on top of it.
    private readonly SemaphoreSlim _switchGate = new(1, 1);

    public MainWindowViewModel()
    {
        LocalPane = new LocalPaneViewModel();
        DefaultProvider = new WpdDeviceProvider();
        DevicePane = new DevicePaneViewModel(DefaultProvider);
    }

    public Task InitializeAsync() => DevicePane.InitializeAsync();

    public bool IsOnCompanion => _lan != null;

    /// <summary>
    /// Switches the device pane to the companion over LAN port forward — same ConnectAsync
    /// path as USB, so async refresh, upload, and convert/move-to-PC all work.
    /// </summary>
    public async Task ConnectCompanionAsync(string host, int port, string token, string name)
    {
        await _switchGate.WaitAsync();
        try
        {
            // A manual companion connect ends the USB preference, which lets the auto-reconnect
            // loop act again.
            _userPreferUsb = false;
            LanCompanionProvider? oldLan = _lan;
            var lan = new LanCompanionProvider(host, port, token);
            _lan = lan;
            await DevicePane.SwitchProviderAsync(lan);
            // The old companion is disposed only after the pane has moved to the new provider, so
            // the pane never holds a disposed connection.
            if (!ReferenceEquals(oldLan, lan)) oldLan?.Dispose();
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Switches the device pane back to the phone's USB connection through WPD.
    /// </summary>
    public async Task SwitchToUsbAsync()
    {
        await _switchGate.WaitAsync();
        try
        {
            // Sticky from the first instant: the loop must not re-attach to the phone's offer
            // window regardless of how quickly this switch completes or fails.
            _userPreferUsb = true;
            LanCompanionProvider? lan = _lan;
            // _lan is cleared before the switch so the loop treats the companion as gone. It is
            // disposed only after the pane has left it.
            _lan = null;
            await DevicePane.SwitchProviderAsync(DefaultProvider);
            lan?.Dispose();
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Keeps the device pane connected on its own. Runs once when the window opens: first the
    /// saved companions are retried (with network discovery), then every 8 seconds the USB cable
    /// is preferred when the phone is present again, and otherwise the saved companions are
    /// retried silently (no discovery).
    /// </summary>
    public void StartAutoReconnect()
    {
        // Later calls are no-ops. The loop never ends and its task is not awaited.
        if (_autoStarted) return;
        _autoStarted = true;
        _ = AutoReconnectLoopAsync();
    }

    private async Task AutoReconnectLoopAsync()
    {
        // Only the first pass uses network discovery. Later passes retry saved addresses only.
        // A pass that throws is dropped, so the loop goes on with the next one.
        try { await TryAutoReconnectCompanionAsync(useDiscovery: true); } catch { }
        while (true)
        {
            // USB preemption runs before the companion retry, so a cable plugged in during the
            // last 8 seconds wins in the same pass.
            await Task.Delay(8000);
            try
            {
                await TryPreemptWithUsbAsync();
                await TryAutoReconnectCompanionAsync(useDiscovery: false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Switches a companion connection back to the USB cable when the phone is plugged in again.
    /// </summary>
    public async Task TryPreemptWithUsbAsync()
    {
        if (_lan == null || _userPreferUsb) return;
        // A cheap early-out that skips this tick instead of queueing behind a running switch.
        // State is checked again under the gate below, because it can change between here and the
        // wait.
        if (_switchGate.CurrentCount == 0) return;   // another switch is in flight
        try
        {
            if (!await DefaultProvider.IsDevicePresentAsync()) return;
        }
        catch { return; }                            // probe failed — don't risk it
        await _switchGate.WaitAsync();
        try
        {
            // Rechecked under the gate. The user may have chosen USB, or the phone may have been
            // unplugged, while this call waited.
            if (_lan == null || _userPreferUsb || !await DefaultProvider.IsDevicePresentAsync()) return;
            LanCompanionProvider? lan = _lan;
            _lan = null;
            await DevicePane.SwitchProviderAsync(DefaultProvider);
            lan?.Dispose();
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Best-effort reconnect to the companion(s) already paired. Matches candidates by companion
    /// id and keeps only the token that id has on file, so a newly discovered address can never
    /// pick up an unrelated saved token. Host/port in settings are refreshed when the same
    /// companion shows up at a new address.
    /// </summary>
    public async Task TryAutoReconnectCompanionAsync(bool useDiscovery)
    {
        if (_lan != null || _userPreferUsb || Settings.Companions.Count == 0) return;
        if (DevicePane.Info != null || DevicePane.IsConnecting) return;
        // A connect switch or probe is already in flight — a second concurrent pass would race
        // its lock/session lifecycle and could tear down or adopt a connection out from under it.
        if (_switchGate.CurrentCount == 0) return;

        // The companion has the single-use seat, so connecting to it while USB is plugged would
        // kick the cable off exactly when the user wants the full USB function set. Only check
        // while still disconnected, and only when something saved could actually take over.
        try
        {
            // A failed probe here counts as "no device", so reconnect still goes ahead. The
            // preempt path treats a failed probe the opposite way.
            if (await DefaultProvider.IsDevicePresentAsync()) return;
        }
        catch { }

        // Iterates a copy, so the saved list can change during the awaits without breaking
        // enumeration.
        foreach (CompanionPairingRecord saved in Settings.Companions.ToList())
        {
            if (await TryConnectSavedAsync(saved.Host, saved.Port, saved, updateAddress: false))
                return;
        }
        if (!useDiscovery) return;

        IReadOnlyList<DiscoveredCompanion> found;
        try { found = await CompanionDiscovery.DiscoverAsync(); }
        catch { return; }

        foreach (DiscoveredCompanion c in found)
        {
            // Only companions already on file are tried. An unknown discovered id is skipped,
            // since it has no saved token.
            CompanionPairingRecord? saved = Settings.Companions.FirstOrDefault(x => x.Id == c.Id);
            if (saved != null && await TryConnectSavedAsync(c.Host, c.Port, saved, updateAddress: true))
                return;
        }
    }

    private async Task<bool> TryConnectSavedAsync(
        string host, int port, CompanionPairingRecord saved, bool updateAddress)
    {
        CompanionInfo? info = await CompanionPairingClient.GetInfoAsync(host, port);
        // The id must match before the saved token is sent. A different companion answering at an
        // old address is rejected.
        if (info == null || info.Id != saved.Id) return false;

        var provider = new LanCompanionProvider(host, port, saved.Token);
        // The network connect runs outside the gate, so a slow connect never blocks a manual
        // switch. That is why the state is rechecked once the gate is held.
        if (!await provider.ConnectAsync())
        {
            provider.Dispose();
            return false;
        }

        await _switchGate.WaitAsync();
        try
        {
            // The setup dialog may have completed — or the user may have chosen USB — while we
            // were probing. Existing state always wins; an unneeded open session is dropped.
            // ("Existing state" includes a DEVICE that showed up during the probe. Adopting the
            // LAN now would discard that provider; claiming the device later would claim through
            // the wrong duplicate session and split the connection. So we stand down and let
            // whoever got there first serve.)
            if (_lan != null || _userPreferUsb || DevicePane.Info != null ||
                await DefaultProvider.IsDevicePresentAsync())
            {
                provider.Dispose();
                return false;
            }
            // Only discovery can move a saved address, and settings are written only when host or
            // port actually changed.
            if (updateAddress && (saved.Host != host || saved.Port != port))
            {
                saved.Host = host;
                saved.Port = port;
                Settings.Save();
            }
            _lan = provider;
            await DevicePane.SwitchProviderAsync(provider);
            return true;
        }
        catch
        {
            // A probe or settings save that throws leaves the session unadopted; it is closed so
            // the companion's seat is free again.
            if (_lan != provider) provider.Dispose();
            throw;
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Converts the selected HEIC/HEIF files (local or downloaded from the device) via
    /// ImageMagick into the chosen format in the destination folder. Returns a status string.
    /// </summary>
    public async Task<string?> ConvertHeicAsync(
        IReadOnlyList<PaneEntry> selection, HeicConvertOptions opts, bool fromDevice,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        // Only one operation runs at a time. A call while busy returns null and shows nothing.
        if (IsBusy) return null;

        var heic = selection.Where(e => !e.IsDirectory && !e.IsParent
            && e.Extension is "HEIC" or "HEIF").ToList();
        if (heic.Count == 0)
        {
            ConvertStatus = Loc.Instance["st.convSel"];
            return null;
        }
        if (string.IsNullOrWhiteSpace(opts.DestFolder) || !System.IO.Directory.Exists(opts.DestFolder))
            return Loc.Instance["conv.badDest"];

        // Any format other than Png is written as .jpg.
        string ext = opts.Format == ImageOutputFormat.Png ? ".png" : ".jpg";
        IsBusy = true;
        int done = 0;
        // Declared outside the worker so the catch blocks can remove a partial target. It is reset
        // to null after each success, so finished outputs are never deleted.
        string? currentDest = null;
        try
        {
            await Task.Run(async () =>
            {
                int i = 0;
                foreach (PaneEntry file in heic)
                {
                    ct.ThrowIfCancellationRequested();
                    i++;
                    progress?.Report(new ProgressInfo(
                        Loc.Instance.F("st.convProg", i, heic.Count, file.Name),
                        (i - 1) / (double)heic.Count * 100.0));

                    string? staged = fromDevice ? await StageDeviceFileAsync(file, ct) : null;
                    try
                    {
                        string input = staged ?? file.Path;
                        // Track the destination explicitly so a partly written target can be
                        // removed when the conversion fails or is cancelled.
                        currentDest = System.IO.Path.Combine(opts.DestFolder,
                            System.IO.Path.GetFileNameWithoutExtension(file.Name) + ext);
                        await HeicConverter.ConvertAsync(input, currentDest,
                            opts.Format, 90u, ct);
                        done++;
                        currentDest = null;
                    }
                    finally
                    {
                        // The staged download is removed after each file, whether the conversion
                        // succeeded or not.
                        TryDelete(staged);
                    }
                }
            }, ct);
            ConvertStatus = string.Empty;
            // The destination is remembered only when every file converted.
            RememberDestination(opts.DestFolder);
            LocalPane.Refresh();
            return Loc.Instance.F("st.convDone", done);
        }
        catch (OperationCanceledException)
        {
            TryDelete(currentDest);
            ConvertStatus = string.Empty;
            LocalPane.Refresh();
            StatusMessage = Loc.Instance["st.cancelled"];
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(currentDest);
            ConvertStatus = string.Empty;
            return Loc.Instance.F("st.convErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Remembers a destination folder in the persisted Recent list.</summary>
    private void RememberDestination(string folder)
    {
        Settings.PushRecentPath(folder);
        Settings.Save();
    }

    /// <summary>Downloads one device file into the session staging folder; returns the local path.</summary>
    private async Task<string> StageDeviceFileAsync(PaneEntry entry, CancellationToken ct = default)
    {
        string stage = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "PhoneCommander", "stage");
        System.IO.Directory.CreateDirectory(stage);
        var staged = CombineInFolder(stage, entry.Name);
        await DevicePane.DownloadToAsync(entry, staged, null, ct);
        return staged;
    }

    /// <summary>
    /// Converts the selected MOV files (local or downloaded from the device) with ffmpeg
    /// into the chosen size/codec in the destination folder. Returns a status string.
    /// </summary>
    public async Task<string?> ConvertMovAsync(
        IReadOnlyList<PaneEntry> selection, MovConvertOptions opts, bool fromDevice,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        if (IsBusy) return null;

        var movs = selection.Where(e => !e.IsDirectory && !e.IsParent
            && e.Extension == "MOV").ToList();
        if (movs.Count == 0)
        {
            ConvertStatus = Loc.Instance["st.movSel"];
            return null;
        }
        if (string.IsNullOrWhiteSpace(opts.DestFolder) || !System.IO.Directory.Exists(opts.DestFolder))
            return Loc.Instance["conv.badDest"];

        // Free tier: only the first 5 seconds of each video are converted.
        int? maxSeconds = IsPro ? null : 5;
        // Any codec other than H265 uses libx264.
        string codec = opts.Codec == VideoCodec.H265 ? "libx265" : "libx264";
        IsBusy = true;
        int done = 0;
        string? currentDest = null;
        try
        {
            await Task.Run(async () =>
            {
                int i = 0;
                foreach (PaneEntry file in movs)
                {
                    ct.ThrowIfCancellationRequested();
                    i++;
                    progress?.Report(new ProgressInfo(
                        Loc.Instance.F("st.movProg", i, movs.Count, file.Name),
                        (i - 1) / (double)movs.Count * 100.0));

                    string? staged = fromDevice ? await StageDeviceFileAsync(file, ct) : null;
                    try
                    {
                        string input = staged ?? file.Path;
                        currentDest = System.IO.Path.Combine(opts.DestFolder,
                            System.IO.Path.GetFileNameWithoutExtension(file.Name) + ".mp4");
                        await MovConverter.ConvertAsync(input, currentDest,
                            opts.Bitrate, codec, maxSeconds, ct);
                        done++;
                        currentDest = null;
                    }
                    finally
                    {
                        TryDelete(staged);
                    }
                }
            }, ct);
            ConvertStatus = string.Empty;
            RememberDestination(opts.DestFolder);
            LocalPane.Refresh();
            return Loc.Instance.F("st.movDone", done);
        }
        catch (OperationCanceledException)
        {
            TryDelete(currentDest);
            ConvertStatus = string.Empty;
            LocalPane.Refresh();
            StatusMessage = Loc.Instance["st.cancelled"];
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(currentDest);
            ConvertStatus = string.Empty;
            return Loc.Instance.F("st.movErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies the selected device files into the PC panel's current folder.
    /// Returns a status string, or null on success.
    /// </summary>
    public async Task<string?> CopyToLocalAsync(
        IReadOnlyList<PaneEntry> selection,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        if (IsBusy) return null;

        List<PaneEntry> files = selection.Where(e => !e.IsDirectory && !e.IsParent).ToList();
        if (files.Count == 0) return Loc.Instance["st.noPhoneSel"];

        string? target = LocalPane.CurrentPath;
        if (string.IsNullOrEmpty(target) || !System.IO.Directory.Exists(target))
            return Loc.Instance["st.noPcTarget"];

        IsBusy = true;
        string? current = null;
        try
        {
            int i = 0;
            foreach (PaneEntry file in files)
            {
                ct.ThrowIfCancellationRequested();
                i++;
                // CombineInFolder throws for a name that would leave the target folder, and that
                // ends the whole batch through the general catch. The path is set before the copy
                // so a partial file can be removed.
                current = CombineInFolder(target, file.Name);
                await CopyOneAsync(file, current, i, files.Count, progress, ct);
                current = null;
            }

            LocalPane.Refresh();
            // Null means success here. The caller gets no status string.
            return null;
        }
        catch (OperationCanceledException)
        {
            TryDelete(current);
            StatusMessage = Loc.Instance["st.cancelled"];
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(current);
            return Loc.Instance.F("st.copyErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies the selected files from the left PC folder into the device's upload folder.
    /// Returns a status string without a device.
    /// </summary>
    public async Task<string?> UploadToDeviceAsync(
        IReadOnlyList<PaneEntry> selection,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        if (IsBusy) return null;

        List<PaneEntry> files = selection.Where(e => !e.IsDirectory && !e.IsParent).ToList();
        if (files.Count == 0) return Loc.Instance["st.noPcItemSel"];

        if (DevicePane.Info == null) return Loc.Instance["device.none"];
        if (!DevicePane.SupportsUpload) return Loc.Instance["st.upNoSupport"];
        if (DevicePane.UploadFolder == null) return Loc.Instance["st.upNoDevFolder"];

        IsBusy = true;
        int done = 0;
        try
        {
            int i = 0;
            foreach (PaneEntry file in files)
            {
                ct.ThrowIfCancellationRequested();
                i++;
                // Copied per iteration because the progress callback can run after i has moved on.
                int index = i;
                string label = Loc.Instance.F("st.upProg", i, files.Count, file.Name);
                long size = file.SizeBytes;
                progress?.Report(new ProgressInfo(label, (i - 1) / (double)files.Count * 100.0));
                var fileProgress = progress == null ? null : new Progress<long>(bytes =>
                {
                    // Overall percent is (completed files + fraction of the current file) / count.
                    // For 4 files with the second half done: (1 + 0.5) / 4 × 100 = 37.5%. A zero
                    // size reports 0, and the clamp keeps overshooting byte counts at 100% of the
                    // file.
                    double frac = size > 0 ? Math.Clamp(bytes / (double)size, 0.0, 1.0) : 0.0;
                    progress.Report(new ProgressInfo(label, ((index - 1) + frac) / files.Count * 100.0));
                });
                await DevicePane.UploadAsync(file.Path, file.Name, fileProgress, ct);
                done++;
            }

            StatusMessage = Loc.Instance.F("st.upDone", done);
            await DevicePane.RefreshAsync();
            return null;
        }
        catch (OperationCanceledException)
        {
            StatusMessage = Loc.Instance["st.cancelled"];
            // Refreshed after cancellation because files uploaded before the cancel are already on
            // the device.
            await DevicePane.RefreshAsync();
            return null;
        }
        catch (Exception ex)
        {
            return Loc.Instance.F("st.upErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task CopyOneAsync(PaneEntry file, string destPath, int index, int count,
        IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        string label = Loc.Instance.F("st.copyProg", index, count, file.Name);
        long size = file.SizeBytes;
        progress?.Report(new ProgressInfo(label, (index - 1) / (double)count * 100.0));
        // Combine overall progress: completed files + fraction of the current file.
        var fileProgress = progress == null ? null : new Progress<long>(bytes =>
        {
            double frac = size > 0 ? Math.Clamp(bytes / (double)size, 0.0, 1.0) : 0.0;
            progress.Report(new ProgressInfo(label, ((index - 1) + frac) / count * 100.0));
        });
        return DevicePane.DownloadToAsync(file, destPath, fileProgress, ct);
    }

    /// <summary>Combines a folder and an entry name, requiring the result to stay inside the folder.</summary>
    private static string CombineInFolder(string folder, string name)
    {
        // Both paths are made absolute so "..", rooted names and mixed separators are resolved
        // before comparing. For example, folder C:\a with name ..\b becomes C:\b and is rejected.
        string root = System.IO.Path.GetFullPath(folder);
        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name));
        // The trailing separator stops a sibling such as C:\ab from passing as inside C:\a.
        string prefix = System.IO.Path.EndsInDirectorySeparator(root)
            ? root : root + System.IO.Path.DirectorySeparatorChar;
        // Windows paths compare case-insensitively, other systems ordinally.
        StringComparison cmp = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!full.StartsWith(prefix, cmp))
            throw new System.IO.IOException("Invalid file name: " + name);
        return full;
    }

    private static void TryDelete(string? path)
    {
        // Null or missing paths are no-ops, and delete errors are ignored so cleanup never
        // replaces the original exception.
        if (path == null) return;
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch { /* best-effort cleanup */ }
    }

    /// <summary>
    /// Copies the selected phone items into the PC target folder and removes each one from the
    /// phone once it arrived. A file is deleted only after its own copy succeeded, so a failed
    /// transfer can never lose files.
    /// </summary>
    public async Task<string?> MoveToLocalAsync(
        IReadOnlyList<PaneEntry> selection,
        IProgress<ProgressInfo>? progress = null, CancellationToken ct = default)
    {
        if (IsBusy) return null;

        List<PaneEntry> files = selection.Where(e => !e.IsDirectory && !e.IsParent).ToList();
        if (files.Count == 0) return Loc.Instance["st.noPhoneSel"];

        string? target = LocalPane.CurrentPath;
        if (string.IsNullOrEmpty(target) || !System.IO.Directory.Exists(target))
            return Loc.Instance["st.noPcTarget"];

        IsBusy = true;
        string? current = null;
        int moved = 0;
        try
        {
            int i = 0;
            foreach (PaneEntry file in files)
            {
                ct.ThrowIfCancellationRequested();
                i++;
                current = CombineInFolder(target, file.Name);
                await CopyOneAsync(file, current, i, files.Count, progress, ct);
                // The phone file is deleted only after its copy finished. If this delete throws,
                // current is still set, so the catch removes the PC copy and the file remains only
                // on the phone.
                await DevicePane.DeleteAsync(file);
                current = null;
                // Incremented only after both the copy and the phone delete succeed.
                moved++;
            }

            LocalPane.Refresh();
            await DevicePane.RefreshAsync();
            return null;
        }
        catch (OperationCanceledException)
        {
            TryDelete(current);
            StatusMessage = Loc.Instance["st.cancelled"];
            // Refreshed after cancellation because files moved before the cancel are already gone
            // from the phone.
            await DevicePane.RefreshAsync();
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(current);
            return Loc.Instance.F("st.moveErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Deletes the selected files from the device only (no PC copy), one file at a time.
    /// </summary>
    public async Task<string?> DeleteFromDeviceAsync(IReadOnlyList<PaneEntry> selection)
    {
        if (IsBusy) return null;

        List<PaneEntry> files = selection.Where(e => !e.IsDirectory && !e.IsParent).ToList();
        if (files.Count == 0) return Loc.Instance["st.noPhoneSel"];

        IsBusy = true;
        // Progress<T> captures the synchronization context at construction, so reports from the
        // worker below update StatusMessage on the creating thread.
        IProgress<string> progress = new Progress<string>(s => StatusMessage = s);
        try
        {
            // There is no cancellation here. The first failing delete stops the rest, files
            // already deleted stay deleted, and the device pane is not refreshed on error.
            await Task.Run(async () =>
            {
                int i = 0;
                foreach (PaneEntry file in files)
                {
                    i++;
                    progress.Report(Loc.Instance.F("st.delProg", i, files.Count, file.Name));
                    await DevicePane.DeleteAsync(file);
                }
            });
            await DevicePane.RefreshAsync();
            return null;
        }
        catch (Exception ex)
        {
            return Loc.Instance.F("st.delErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
