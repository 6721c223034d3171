/*
 * Code-behind for the main window of a two-pane file manager, with a local pane and a device pane.
 * It turns function keys, selection shortcuts and menu clicks into calls on MainWindowViewModel.
 * The shared field _activeIsDevice records which list was last used, and it decides where
 * selection commands and copies act. File operations share one flow: read the list selection, drop
 * directories and parent entries, validate, confirm, check for overwrites, run the work under a
 * progress dialog, then show any error string it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.Services;
using PhoneCommander.Desktop.ViewModels;

namespace PhoneCommander.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts true, so the device list is the target before either list has had focus. The GotFocus
    /// handlers and Drive_Click change it.
    /// </summary>
    private bool _activeIsDevice = true;

    public MainWindow()
    {
        InitializeComponent();
        LocalList.ItemTemplate = CreatePaneEntryTemplate();
        DeviceList.ItemTemplate = CreatePaneEntryTemplate();
        DriveButtons.ItemsPanel = CreateDriveItemsPanel();
        DriveButtons.ItemTemplate = CreateDriveButtonTemplate();
        // Startup work waits for Loaded, so any dialog it opens can be owned by this window.
        Loaded += OnLoaded;
        KeyDown += OnKeyDown;
        BuildLanguageMenu();
    }

    private void BuildLanguageMenu()
    {
        foreach (var lang in Loc.Instance.AvailableLanguages)
        {
            // The code string is captured on its own, so each menu item's click applies the
            // language it was built for.
            var code = lang.Code;
            var item = new MenuItem { Header = lang.Name };
            item.Click += (_, _) => ApplyLanguage(code);
            LangMenu.Items.Add(item);
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (App.FirstRun)
        {
            // On first run the language is chosen before the view model initializes, so later
            // startup messages use that language. FirstRun is cleared only after a choice is
            // returned.
            ApplyLanguage(await Dialogs.PickLanguageAsync(this));
            App.FirstRun = false;
        }

        if (DataContext is MainWindowViewModel vm)
        {
            await vm.InitializeAsync();
            // Auto-reconnect begins only after InitializeAsync has finished.
            vm.StartAutoReconnect();
        }
    }

    /// <summary>
    /// Switches the live language first, then saves it in settings. Without a MainWindowViewModel
    /// the change lasts only for this session.
    /// </summary>
    private void ApplyLanguage(string code)
    {
        Loc.Instance.SetLanguage(code);
        if (DataContext is MainWindowViewModel vm)
        {
            vm.Settings.Language = code;
            vm.Settings.Save();
        }
    }

    private void DeviceList_GotFocus(object? sender, RoutedEventArgs e) => _activeIsDevice = true;
    private void LocalList_GotFocus(object? sender, RoutedEventArgs e) => _activeIsDevice = false;

    private void LocalList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is ListBox lb && lb.SelectedItem is PaneEntry entry)
            vm.LocalPane.Open(entry);
    }

    /// <summary>
    /// Handled is set before awaiting, so the key stops routing even while the operation is still
    /// running.
    /// </summary>
    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F3:
                e.Handled = true;
                await ViewAsync();
                break;
            case Key.F5:
                e.Handled = true;
                await CopyAsync();
                break;
            case Key.F6:
                e.Handled = true;
                await MoveAsync();
                break;
            case Key.F7:
                e.Handled = true;
                await NewFolderAsync();
                break;
            case Key.F8:
                e.Handled = true;
                await DeleteAsync();
                break;
        }
    }

    private async void F3_View_Click(object? sender, RoutedEventArgs e) => await ViewAsync();
    private async void F5_Copy_Click(object? sender, RoutedEventArgs e) => await CopyAsync();
    private async void F6_Move_Click(object? sender, RoutedEventArgs e) => await MoveAsync();
    private async void F7_NewFolder_Click(object? sender, RoutedEventArgs e) => await NewFolderAsync();
    private async void F8_Delete_Click(object? sender, RoutedEventArgs e) => await DeleteAsync();

    private void Exit_Click(object? sender, RoutedEventArgs e) => Close();

    private void TogglePro_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm) vm.IsPro = !vm.IsPro;
    }

    private async void NetCompanion_Click(object? sender, RoutedEventArgs e)
    {
        // A click is ignored while the view model is busy. A null choice means the dialog was
        // cancelled.
        if (DataContext is not MainWindowViewModel vm || vm.IsBusy) return;
        var choice = await NetworkDialogs.CompanionAsync(this, vm.Settings);
        if (choice is null) return;
        if (choice.UseUsb)
            await vm.SwitchToUsbAsync();
        else
            await vm.ConnectCompanionAsync(choice.Host, choice.Port, choice.Token, choice.Name);
    }

    private async void NetRemote_Click(object? sender, RoutedEventArgs e)
        => await NetworkDialogs.RemoteAccessAsync(this);

    private void PhoneAll_Click(object? sender, RoutedEventArgs e) => SetPhoneFilter(DeviceFilter.All);
    private void PhonePhoto_Click(object? sender, RoutedEventArgs e) => SetPhoneFilter(DeviceFilter.Photo);
    private void PhoneVideo_Click(object? sender, RoutedEventArgs e) => SetPhoneFilter(DeviceFilter.Video);

    private void SetPhoneFilter(DeviceFilter filter)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.DevicePane.SelectFilter(filter);
    }

    private void Drive_Click(object? sender, RoutedEventArgs e)
    {
        // Each drive button carries its drive string in Tag. Picking a drive also makes the local
        // list the active pane.
        if (DataContext is MainWindowViewModel vm && sender is Button b && b.Tag is string drive)
        {
            _activeIsDevice = false;
            vm.LocalPane.GoToDrive(drive);
        }
    }

    private void Refresh_Click(object? sender, RoutedEventArgs e) => RefreshActiveAsync();

    private void SelectAll_Click(object? sender, RoutedEventArgs e) =>
        (_activeIsDevice ? DeviceList : LocalList).SelectAll();

    private void SelectNone_Click(object? sender, RoutedEventArgs e) =>
        (_activeIsDevice ? DeviceList : LocalList).UnselectAll();

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox are left alone, so +, - and * still reach text fields.
        if (e.Source is TextBox) return;   // preserve text editing

        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Ctrl with keypad plus or the main plus key selects all. Keypad * without Ctrl inverts
        // the selection. Ctrl with either minus key clears it.
        if (ctrl && (e.Key == Key.Add || e.Key == Key.OemPlus))
        {
            SelectAll_Click(sender, e);
            e.Handled = true;
        }
        else if (!ctrl && e.Key == Key.Multiply)
        {
            InvertSelection_Click(sender, e);
            e.Handled = true;
        }
        else if (ctrl && (e.Key == Key.Subtract || e.Key == Key.OemMinus))
        {
            SelectNone_Click(sender, e);
            e.Handled = true;
        }
    }

    private void InvertSelection_Click(object? sender, RoutedEventArgs e)
    {
        var list = _activeIsDevice ? DeviceList : LocalList;
        // Nothing happens unless the list has an enumerable ItemsSource and a selection
        // collection.
        if (list.ItemsSource is not IEnumerable all || list.SelectedItems is null) return;

        // Both the items and the current selection are copied before the selection is cleared.
        // Example: with A, B, C shown and B selected, A and C end up selected.
        var items = all.Cast<object>().ToList();
        var selected = list.SelectedItems.Cast<object>().ToHashSet();
        list.SelectedItems.Clear();
        foreach (var item in items)
            if (!selected.Contains(item)) list.SelectedItems.Add(item);
    }

    private async void OpenScan_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var window = new ScanWindow { DataContext = new ScanViewModel(vm.DevicePane.Provider) };
        await window.ShowDialog(this);
        // The device pane is refreshed after the modal window closes, so it shows whatever the
        // scan changed.
        await vm.DevicePane.RefreshAsync();
    }

    private async void OpenDuplicates_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var window = new DuplicatesWindow { DataContext = new DuplicatesViewModel(vm.DevicePane.Provider) };
        await window.ShowDialog(this);
        await vm.DevicePane.RefreshAsync();
    }

    private async void ConvertHeic_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var (selection, fromDevice) = ActiveSelection();
        // The extension check is case-sensitive against upper-case HEIC and HEIF, so a match
        // depends on how Extension stores its value.
        var heic = selection.Where(x => !x.IsDirectory && !x.IsParent &&
            (x.Extension == "HEIC" || x.Extension == "HEIF")).ToList();
        if (heic.Count == 0)
        {
            await ShowError(Loc.Instance["st.convSel"]);
            return;
        }

        var opts = await Dialogs.HeicOptionsAsync(this, heic.Select(f => f.Name).ToList(),
            vm.LocalPane.CurrentPath, vm.Settings.RecentConvertPaths);
        if (opts is null) return;

        // The progress dialog returns the operation's error text. Null or empty means success, and
        // no message is shown.
        var err = await Dialogs.RunWithProgressAsync(this, Loc.Instance["conv.heic.title"],
            (progress, ct) => vm.ConvertHeicAsync(heic, opts, fromDevice, progress, ct));
        if (!string.IsNullOrEmpty(err))
            await Dialogs.MessageAsync(this, Loc.Instance["conv.heic.title"], err);
    }

    private async void ConvertMov_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var (selection, fromDevice) = ActiveSelection();
        var movs = selection.Where(x => !x.IsDirectory && !x.IsParent && x.Extension == "MOV").ToList();
        if (movs.Count == 0)
        {
            await ShowError(Loc.Instance["st.movSel"]);
            return;
        }

        var opts = await Dialogs.MovOptionsAsync(this, movs.Select(f => f.Name).ToList(),
            vm.LocalPane.CurrentPath, vm.Settings.RecentConvertPaths, vm.IsPro);
        if (opts is null) return;

        var err = await Dialogs.RunWithProgressAsync(this, Loc.Instance["conv.mov.title"],
            (progress, ct) => vm.ConvertMovAsync(movs, opts, fromDevice, progress, ct));
        if (!string.IsNullOrEmpty(err))
            await Dialogs.MessageAsync(this, Loc.Instance["conv.mov.title"], err);
    }

    /// <summary>
    /// Returns the active list's selection with its source side. A null selection gives an empty
    /// list.
    /// </summary>
    private (List<PaneEntry> Entries, bool FromDevice) ActiveSelection() =>
        ((_activeIsDevice ? DeviceList : LocalList).SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>(),
        _activeIsDevice);

    /// <summary>
    /// The direction follows the active pane. Local sends files to the device, and device copies
    /// them to the current local folder.
    /// </summary>
    private async Task CopyAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // Cross-pane copy: local selection -> device
        if (!_activeIsDevice)
        {
            await UploadSelectionAsync(vm);
            return;
        }

        var selection = DeviceList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>();
        // Only plain files are counted for the messages, but the whole selection is passed to
        // CopyToLocalAsync. Example: three files and one folder selected gives a confirmation that
        // says 3.
        var files = selection.Where(x => !x.IsDirectory && !x.IsParent).ToList();
        var target = vm.LocalPane.CurrentPath;

        if (files.Count == 0) { await ShowError(Loc.Instance["st.noPhoneSel"]); return; }
        if (string.IsNullOrEmpty(target)) { await ShowError(Loc.Instance["st.noPcTarget"]); return; }
        if (!await Dialogs.ConfirmAsync(this, Loc.Instance["copy.title"], string.Format(Loc.Instance["copy.body"], files.Count, target))) return;
        if (!await ConfirmOverwriteAsync(files, target)) return;

        var err = await Dialogs.RunWithProgressAsync(this, Loc.Instance["copy.title"],
            (progress, ct) => vm.CopyToLocalAsync(selection, progress, ct));
        if (!string.IsNullOrEmpty(err)) await ShowError(err);
    }

    /// <summary>
    /// Checks run in order: at least one file, a connected device (Info), upload support, then a
    /// non-null upload folder. Each failure shows its own message.
    /// </summary>
    private async Task UploadSelectionAsync(MainWindowViewModel vm)
    {
        var selection = LocalList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>();
        var files = selection.Where(x => !x.IsDirectory && !x.IsParent).ToList();
        if (files.Count == 0) { await ShowError(Loc.Instance["st.noPcItemSel"]); return; }
        if (vm.DevicePane.Info is null) { await ShowError(Loc.Instance["device.none"]); return; }
        if (!vm.DevicePane.SupportsUpload) { await ShowError(Loc.Instance["st.upNoSupport"]); return; }

        var dest = vm.DevicePane.UploadFolder;
        if (dest is null) { await ShowError(Loc.Instance["st.upNoDevFolder"]); return; }
        if (!await Dialogs.ConfirmAsync(this, Loc.Instance["up.title"],
            Loc.Instance.F("up.body", files.Count, string.IsNullOrEmpty(dest) ? "/" : dest))) return;

        var err = await Dialogs.RunWithProgressAsync(this, Loc.Instance["up.title"],
            (progress, ct) => vm.UploadToDeviceAsync(files, progress, ct));
        if (!string.IsNullOrEmpty(err)) await ShowError(err);
    }

    /// <summary>
    /// Always reads the device list, whatever pane is active, and moves into the local pane's
    /// current path.
    /// </summary>
    private async Task MoveAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;

        var selection = DeviceList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>();
        var files = selection.Where(x => !x.IsDirectory && !x.IsParent).ToList();

        if (files.Count == 0) { await ShowError(Loc.Instance["st.noPhoneSel"]); return; }
        if (!await Dialogs.ConfirmAsync(this, Loc.Instance["move.title"],
            string.Format(Loc.Instance["move.body"], files.Count)))
            return;
        // An empty local path skips the overwrite prompt, because ConfirmOverwriteAsync returns
        // true for it.
        if (!await ConfirmOverwriteAsync(files, vm.LocalPane.CurrentPath)) return;

        var err = await Dialogs.RunWithProgressAsync(this, Loc.Instance["move.title"],
            (progress, ct) => vm.MoveToLocalAsync(selection, progress, ct));
        if (!string.IsNullOrEmpty(err)) await ShowError(err);
    }

    private Task ShowError(string message) =>
        Dialogs.MessageAsync(this, Loc.Instance["err.title"], message);

    /// <summary>
    /// Counts selected names that already exist as files in the target folder and asks only when at
    /// least one does. Example: five files with two already present asks about 2. A directory with
    /// the same name is not counted, since only File.Exists is checked.
    /// </summary>
    private async Task<bool> ConfirmOverwriteAsync(IReadOnlyList<PaneEntry> files, string target)
    {
        if (string.IsNullOrEmpty(target)) return true;
        int conflicts = files.Count(f => File.Exists(Path.Combine(target, f.Name)));
        if (conflicts == 0) return true;
        return await Dialogs.ConfirmAsync(this, Loc.Instance["overwrite.title"], string.Format(Loc.Instance["overwrite.body"], conflicts));
    }
}
