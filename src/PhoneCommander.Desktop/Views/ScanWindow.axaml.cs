/*
 * Window code for the storage scan. A scan starts when the window opens and again on the scan
 * button. Delete takes the list's selected rows and shows an error dialog when none are chosen.
 * Otherwise it deletes them through the view model, but only after the user confirms.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;

namespace PhoneCommander.Desktop.Views;

/// <summary>The phone storage scan; it starts scanning when it opens.</summary>
public partial class ScanWindow : Window
{
    public ScanWindow()
    {
        InitializeComponent();
        // Runs at open, so a DataContext set before the window is shown is already in place.
        Opened += async (_, _) => { if (DataContext is ScanViewModel vm) await vm.ScanAsync(); };
    }

    private async void Scan_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ScanViewModel vm) await vm.ScanAsync();
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ScanViewModel vm) return;
        // ToList takes a copy of the selection, because deleting removes rows from the bound list.
        var selection = FileList.SelectedItems?.Cast<PaneEntry>().ToList() ?? new();
        if (selection.Count == 0)
        {
            await Dialogs.MessageAsync(this, Loc.Instance["err.title"], Loc.Instance["st.noPhoneSel"]);
            return;
        }
        if (await Dialogs.ConfirmAsync(this, Loc.Instance["del.title"], Loc.Instance.F("del.phone.body", selection.Count)))
            await vm.DeleteAsync(selection);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
