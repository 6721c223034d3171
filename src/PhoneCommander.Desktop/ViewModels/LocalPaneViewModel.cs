using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>Bal oldali, valódi helyi fájlrendszer-böngésző. Egyszerű listázás
/// (Directory.GetDirectories/GetFiles + DriveInfo a meghajtókhoz) — nincs sem virtualizálás
/// sem szkennelés. Szülő-sorral ("..") jelöli, hová lehet feljebb lépni; meghajtó-gombbal
/// (C:, D: …) oda is lehet ugrani; a szabad/teljes méretet a StorageText adja.</summary>
public partial class LocalPaneViewModel : ViewModelBase
{
    public string Title => "Ez a gép";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StorageText))]
    private string _currentPath = string.Empty;

    public ObservableCollection<PaneEntry> Entries { get; } = new();
    public ObservableCollection<LocalDrive> Drives { get; } = new();

    public LocalPaneViewModel()
    {
        RefreshDrives();
        LoadRoot();
        // A "szabad" felirat lokalizált → nyelvváltáskor újra értesíteni kell.
        Localization.Loc.Instance.LanguageChanged += () => OnPropertyChanged(nameof(StorageText));
    }

    /// <summary>"X szabad / Y" a jelenlegi meghajtóra. Üres a gyökérlistázásnál,
    /// nem elérhető útvonalnál vagy DriveInfo-hibánál.</summary>
    public string StorageText
    {
        get
        {
            try
            {
                // Also guards against CurrentPath holding the "not available" header text set by
                // Load, which is not an existing directory.
                if (!string.IsNullOrEmpty(CurrentPath) && Directory.Exists(CurrentPath))
                {
                    var root = Path.GetPathRoot(CurrentPath);
                    if (!string.IsNullOrEmpty(root))
                    {
                        var di = new DriveInfo(root);
                        if (di.IsReady)
                            return $"{SizeFormatter.ToHuman(di.AvailableFreeSpace)} {Localization.Loc.Instance["storage.free"]} / {SizeFormatter.ToHuman(di.TotalSize)}";
                    }
                }
            }
            catch { /* nem elérhető mappa — üres marad */ }
            return string.Empty;
        }
    }

    /// <summary>Meghajtó-gomb: a meghajtó gyökerére ugrik.</summary>
    public void GoToDrive(string rootPath) => Load(rootPath);

    private void RefreshDrives()
    {
        Drives.Clear();
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            Drives.Add(new LocalDrive(d.Name.TrimEnd('\\'), d.RootDirectory.FullName));
    }

    /// <summary>Megnyitás: "..", vagy almappára lép.</summary>
    public void Open(PaneEntry entry)
    {
        if (entry.IsParent)
        {
            NavigateUp();
            return;
        }
        if (entry.IsDirectory)
            Load(entry.Path);
    }

    /// <summary>Aktuális lista újbóli betöltése (új mappa létrehozása után).</summary>
    public void Refresh()
    {
        // After a failed Load, CurrentPath holds error text, so Refresh falls back to the drive
        // list.
        if (!string.IsNullOrEmpty(CurrentPath) && Directory.Exists(CurrentPath))
            Load(CurrentPath);
        else
            LoadRoot();
    }

    /// <summary>Létre lehet-e itt hozni mappát? Üres (gyökér) helyen nem — ott csak a
    /// meghajtók vannak, nincs hova létrehozni.</summary>
    public bool CanCreateFolder => !string.IsNullOrEmpty(CurrentPath) && Directory.Exists(CurrentPath);

    public void CreateFolder(string name)
    {
        // Path.Combine ignores CurrentPath if name is rooted, and CreateDirectory does not fail
        // when the folder already exists.
        Directory.CreateDirectory(Path.Combine(CurrentPath, name));
        Refresh();
    }

    /// <summary>A megadott sor törlése a lemezről (csak a tényleges fájlművelet, UI nélkül).</summary>
    public void DeleteEntry(PaneEntry entry)
    {
        if (entry.IsParent) return;
        if (entry.IsDirectory)
            Directory.Delete(entry.Path, true);
        else
            File.Delete(entry.Path);
        Refresh();
    }

    private void NavigateUp()
    {
        if (string.IsNullOrEmpty(CurrentPath)) return; // gyökérnél nem megyünk feljebb
        // Trimming the separator makes "C:\a\b\" give parent "C:\a"; a drive root like "C:\" has
        // no parent, which leads back to the drive list.
        var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(CurrentPath));
        if (parent == null) { LoadRoot(); return; }
        Load(parent.FullName);
    }

    /// <summary>Gyökér: a meghajtók listája (CurrentPath üres).</summary>
    private void LoadRoot()
    {
        CurrentPath = string.Empty;
        Entries.Clear();
        foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
            Entries.Add(new PaneEntry
            {
                Name = d.Name, Path = d.RootDirectory.FullName, IsDirectory = true,
                Kind = DeviceItemKind.Folder
            });
    }

    private void Load(string path)
    {
        // Hiba (nem létező / elérhetetlen útvonal): marad az aktuális lista, és a fejlécben
        // jelezzük.
        try
        {
            // Both listings are read before CurrentPath or Entries change, so a failure leaves the
            // previous list intact.
            var dirs = Directory.GetDirectories(path);
            var files = Directory.GetFiles(path);
            CurrentPath = path;
            Entries.Clear();
            // Szülő-sor ("..").
            Entries.Add(new PaneEntry { Name = "..", Path = path, IsDirectory = true, IsParent = true });

            foreach (var d in dirs)
            {
                var di = new DirectoryInfo(d);
                Entries.Add(new PaneEntry
                {
                    Name = di.Name, Path = di.FullName,
                    IsDirectory = true, Kind = DeviceItemKind.Folder,
                    Modified = di.LastWriteTime
                });
            }
            foreach (var f in files)
            {
                var fi = new FileInfo(f);
                Entries.Add(new PaneEntry
                {
                    Name = fi.Name, Path = fi.FullName,
                    SizeBytes = fi.Length,
                    Modified = fi.LastWriteTime,
                    Kind = KindOf(fi.Extension)
                });
            }
        }
        catch (Exception ex)
        {
            // Entries-t nem ürítjük: akkor is látható marad az előző lista, csak a cím jelzi.
            CurrentPath = path + "  —  nem elérhető (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>Kiterjesztés alapján: fotó / videó / egyéb.</summary>
    private static DeviceItemKind KindOf(string extension) =>
        extension.ToLowerInvariant() switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".heic" or ".heif" or ".webp"
                => DeviceItemKind.Photo,
            ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv" or ".hevc"
                => DeviceItemKind.Video,
            _ => DeviceItemKind.Music
        };
}
