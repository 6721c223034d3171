/*
 * Drives the storage scan window. ScanAsync walks the whole device on a pool thread, shows running
 * counts in Status, lists files largest first and computes per-kind totals. DeleteAsync removes
 * the selected files from the phone one at a time, then from the list. IsBusy guards both methods,
 * so a call made while one runs returns at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;
using PhoneCommander.Desktop.Localization;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>Storage scan: walks the phone, lists its files largest first with a total per kind, deletes chosen files.</summary>
public partial class ScanViewModel : ViewModelBase
{
    private readonly IDeviceProvider _provider;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = string.Empty;

    public ScanViewModel(IDeviceProvider provider)
    {
        _provider = provider;
    }

    public ObservableCollection<PaneEntry> Files { get; } = new();
    public ObservableCollection<string> Totals { get; } = new();

    public async Task ScanAsync()
    {
        if (IsBusy) return;
        if (!_provider.IsConnected) { Status = Loc.Instance["device.none"]; return; }
        IsBusy = true;
        Files.Clear();
        Totals.Clear();
        try
        {
            // Progress captures the caller's synchronization context when it is created, so with a
            // UI-thread caller, Status is set on the UI thread.
            var progress = new Progress<ScanProgress>(p =>
                Status = Loc.Instance.F("scan.progress", p.Folders, p.Files, SizeFormatter.ToHuman(p.TotalBytes)));
            var files = await Task.Run(() => DeviceScanner.ScanFilesAsync(_provider, null, progress, default));
            foreach (var file in files.OrderByDescending(f => f.SizeBytes))
                Files.Add(PaneEntry.FromDevice(file));
            UpdateTotals();
        }
        catch (Exception ex)
        {
            // On failure the lists stay cleared and only the error shows.
            Status = Loc.Instance.F("err", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Deletes the files from the phone; the first failure stops the rest.</summary>
    public async Task DeleteAsync(IReadOnlyList<PaneEntry> selection)
    {
        if (IsBusy || selection.Count == 0) return;
        IsBusy = true;
        int i = 0;
        try
        {
            foreach (var entry in selection)
            {
                Status = Loc.Instance.F("st.delProg", ++i, selection.Count, entry.Name);
                // Every row in Files comes from FromDevice, so Item is set.
                await _provider.DeleteAsync(entry.Item!);
                // A row is removed only after the phone delete succeeds, so on a failure that row
                // and all later ones stay listed.
                Files.Remove(entry);
            }
            UpdateTotals();
        }
        catch (Exception ex)
        {
            // The totals still count the files deleted before the failure; the error text then
            // replaces the summary that UpdateTotals set.
            UpdateTotals();
            Status = Loc.Instance.F("st.delErr", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateTotals()
    {
        Totals.Clear();
        // Kinds are ordered by byte total, largest first. For example, 3 GB of photos come before
        // 2 GB of videos, even if there are more videos.
        foreach (var kind in Files.GroupBy(f => f.Kind).OrderByDescending(g => g.Sum(f => f.SizeBytes)))
            Totals.Add(Loc.Instance.F("scan.kindTotal", Loc.Instance["kind." + kind.Key], kind.Count(),
                SizeFormatter.ToHuman(kind.Sum(f => f.SizeBytes))));
        // Recomputed from the rows still listed, so deletes lower the summary.
        Status = Loc.Instance.F("scan.done", Files.Count, SizeFormatter.ToHuman(Files.Sum(f => f.SizeBytes)));
    }
}
