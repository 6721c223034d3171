/*
 * Gives the main window its file commands (delete, new folder, view and refresh), each acting on
 * the pane that `_activeIsDevice` marks as active. Every command first takes the
 * `MainWindowViewModel` from `DataContext` and does nothing if none is set. Empty selections and
 * exceptions are reported through `ShowError` with localized texts, so no command throws back to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;

namespace PhoneCommander.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>Deletes the selected entries of the active pane (confirmed first).</summary>
    private async Task DeleteAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (_activeIsDevice)
        {
            var selection = DeviceList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>();
            // Only files count as targets here: folders and the parent entry are left out of the
            // count shown in the confirmation text, while the full selection is what gets handed
            // to the view model.
            var targets = selection.Where(x => !x.IsDirectory && !x.IsParent).ToList();
            if (targets.Count == 0) { await ShowError(Loc.Instance["st.noPhoneSel"]); return; }
            if (!await Dialogs.ConfirmAsync(this, Loc.Instance["del.title"], string.Format(Loc.Instance["del.phone.body"], targets.Count))) return;
            var err = await vm.DeleteFromDeviceAsync(selection);
            // The device delete reports failure through a returned message rather than an
            // exception; a null or empty string means success.
            if (!string.IsNullOrEmpty(err)) await ShowError(err);
        }
        else
        {
            var selection = LocalList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new List<PaneEntry>();
            var targets = selection.Where(x => !x.IsParent).ToList();
            if (targets.Count == 0) { await ShowError(Loc.Instance["st.noPcItemSel"]); return; }
            if (!await Dialogs.ConfirmAsync(this, Loc.Instance["del.title"], string.Format(Loc.Instance["del.local.body"], targets.Count))) return;
            // Entries are deleted one by one, so an exception stops the loop and entries deleted
            // before it stay deleted.
            try { foreach (var e in targets) vm.LocalPane.DeleteEntry(e); }
            catch (Exception ex) { await ShowError(Loc.Instance.F("st.delErr", ex.Message)); }
        }
    }

    /// <summary>Create a new folder inside the PC current directory.</summary>
    private async Task NewFolderAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (!vm.LocalPane.CanCreateFolder) { await ShowError(Loc.Instance["st.noPcFolder"]); return; }
        var name = await Dialogs.PromptAsync(this, Loc.Instance["newfolder.title"], Loc.Instance["newfolder.prompt"], Loc.Instance["newfolder.default"]);
        // A cancelled or empty prompt result creates nothing.
        if (string.IsNullOrEmpty(name)) return;
        try { vm.LocalPane.CreateFolder(name); }
        catch (Exception ex) { await ShowError(Loc.Instance.F("st.newFolderErr", ex.Message)); }
    }

    /// <summary>Opens the selected PC file (or temp-copied phone file) in the OS default viewer. Falls back to an error message for directories.</summary>
    private async Task ViewAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        if (_activeIsDevice)
        {
            var item = DeviceList.SelectedItem as PaneEntry;
            if (item is null || item.IsDirectory || item.IsParent) { await ShowError(Loc.Instance["st.viewSelPhone"]); return; }
            try
            {
                // The random GUID keeps repeated views of same-named files from clashing, and
                // keeping the file name at the end keeps its extension, which the shell uses to
                // choose the viewer.
                var temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"pcview_{Guid.NewGuid():N}_{item.Name}");
                // Both streams are disposed before opening, so the copy is flushed and the file
                // handle released first.
                await using (var src = await vm.DevicePane.OpenReadAsync(item))
                await using (var dst = System.IO.File.Create(temp))
                    await src.CopyToAsync(dst);
                OpenWithDefault(temp);
            }
            catch (Exception ex) { await ShowError(Loc.Instance.F("st.viewErr", ex.Message)); }
        }
        else
        {
            var item = LocalList.SelectedItem as PaneEntry;
            if (item is null || item.IsDirectory || item.IsParent) { await ShowError(Loc.Instance["st.viewSelPc"]); return; }
            try { OpenWithDefault(item.Path); }
            catch (Exception ex) { await ShowError(Loc.Instance.F("st.viewErr", ex.Message)); }
        }
    }

    /// <summary>Manual refresh of the active pane.</summary>
    private async Task RefreshActiveAsync()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The device pane refreshes asynchronously, while the PC pane refreshes synchronously.
        if (_activeIsDevice) await vm.DevicePane.RefreshAsync(); else vm.LocalPane.Refresh();
    }

    private static void OpenWithDefault(string path)
    {
        // With `UseShellExecute` set, the OS opens the path with the application associated with
        // its type instead of running it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }
}
