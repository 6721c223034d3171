/*
 * Finds duplicate files on the connected device and lets the user delete the redundant copies.
 * FindAsync scans files on a background task, hands them to DuplicateFinder, and Populate turns
 * each returned group into rows where the first item is kept and the others are marked for
 * deletion. DeleteRedundantAsync deletes every unkept row and then rescans. IsBusy makes the two
 * operations exclusive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;
using PhoneCommander.Desktop.Localization;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>A megjelenített sor (mindig fájl).</summary>
public sealed class DuplicateRow
{
    public DuplicateRow(DeviceItem item, int group, bool keep)
    {
        Item = item;
        Group = group;
        Keep = keep;
    }

    public DeviceItem Item { get; }
    public int Group { get; }
    /// <summary>Töröljük (false) vagy megtartjuk (true).</summary>
    public bool Keep { get; }

    public string Name => Item.Name;
    public string Folder
    {
        // Szülőmappa a Path-ból.
        get
        {
            // Both separators are checked. For "DCIM/a.jpg", i is 4 and the result is "DCIM". For
            // "/a.jpg" or "a.jpg", i is 0 or -1 and the result is empty.
            int i = Item.Path.LastIndexOfAny(new[] { '/', '\\' });
            return i <= 0 ? string.Empty : Item.Path.Substring(0, i);
        }
    }
    public string SizeText => SizeFormatter.ToHuman(Item.SizeBytes);
    public string GroupText => $"#{Group}";
    public string StateIcon => Keep ? "✅" : "🗑";
    public string StateText => Keep ? "megtart" : "törlésre";
}

public partial class DuplicatesViewModel : ViewModelBase
{
    private readonly IDeviceProvider _provider;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;

    public ObservableCollection<DuplicateRow> Rows { get; } = new();

    public DuplicatesViewModel(IDeviceProvider provider)
    {
        _provider = provider;
    }

    public async Task FindAsync()
    {
        // Repeated calls while a scan or delete runs are ignored rather than queued.
        if (IsBusy) return;
        if (!_provider.IsConnected) { Status = Loc.Instance["device.none"]; return; }

        IsBusy = true;
        Rows.Clear();
        Summary = string.Empty;
        try
        {
            // Fájlok összegyűjtése gyökértől.
            var scanProgress = new Progress<ScanProgress>(p =>
                Status = Loc.Instance.F("dp.scanning", p.Folders, p.Files));
            // The Progress was created on the calling thread, so its status updates are posted
            // back to that context even though scanning runs inside Task.Run.
            var files = await Task.Run(() => DeviceScanner.ScanFilesAsync(_provider, null, scanProgress, default));

            var dupProgress = new Progress<(int Done, int Total, string Name)>(p =>
                Status = Loc.Instance.F("dp.checkProg", p.Done, p.Total, p.Name));
            var groups = await Task.Run(() => DuplicateFinder.FindAsync(_provider, files, dupProgress, default));

            Populate(groups);
            Status = Loc.Instance.F("dp.done", groups.Count);
        }
        catch (Exception ex)
        {
            Status = Loc.Instance.F("err", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Minden "megtartás" jelöletlen elemet töröl az eszközről, majd újra keres.</summary>
    public async Task DeleteRedundantAsync()
    {
        if (IsBusy) return;
        // The list is snapshotted so that the Rows changes made by the later rescan cannot affect
        // the loop.
        var toDelete = Rows.Where(r => !r.Keep).ToList();
        if (toDelete.Count == 0) { Status = Loc.Instance["dp.nothing"]; return; }

        IsBusy = true;
        IProgress<string> progress = new Progress<string>(s => Status = s);
        try
        {
            await Task.Run(async () =>
            {
                int i = 0;
                foreach (var d in toDelete)
                {
                    i++;
                    progress.Report(Loc.Instance.F("st.delProg", i, toDelete.Count, d.Name));
                    // Deletions run one at a time. An exception stops the loop, and items already
                    // deleted stay deleted.
                    await _provider.DeleteAsync(d.Item);
                }
            });
            Status = Loc.Instance.F("dp.delDone", toDelete.Count);
        }
        catch (Exception ex)
        {
            Status = Loc.Instance.F("st.delErr", ex.Message);
            // IsBusy is cleared here and again before the rescan, because FindAsync returns
            // immediately while IsBusy is true.
            IsBusy = false;
            return;
        }
        IsBusy = false;
        // The rescan rebuilds the groups so that only duplicates still on the device are shown.
        await FindAsync(); // friss lista, már az eltávolítás után
    }

    private void Populate(IReadOnlyList<DuplicateGroup> groups)
    {
        Rows.Clear();
        long wasted = 0;
        int gi = 0;
        foreach (var g in groups)
        {
            // Group numbers start at 1 and follow the order of the groups list.
            gi++;
            wasted += g.WastedBytes;
            for (int k = 0; k < g.Items.Count; k++)
                Rows.Add(new DuplicateRow(g.Items[k], gi, keep: k == 0));
        }
        Summary = Loc.Instance.F("dp.summary", groups.Count, SizeFormatter.ToHuman(wasted));
    }
}
