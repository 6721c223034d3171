/*
 * Window code for the duplicate finder: its buttons call the view model's find and delete methods.
 * Delete counts the rows not marked to keep and asks for confirmation when there is at least one.
 * With none, it calls the delete without asking.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;

namespace PhoneCommander.Desktop.Views;

/// <summary>The duplicate finder for <see cref="DuplicatesViewModel"/>.</summary>
public partial class DuplicatesWindow : Window
{
    public DuplicatesWindow()
    {
        InitializeComponent();
    }

    private async void Find_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DuplicatesViewModel vm) await vm.FindAsync();
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not DuplicatesViewModel vm) return;
        // This count only feeds the confirmation text; the view model decides what is actually
        // removed.
        int count = vm.Rows.Count(r => !r.Keep);
        if (count > 0 && !await Dialogs.ConfirmAsync(this, Loc.Instance["del.title"], Loc.Instance.F("del.phone.body", count))) return;
        await vm.DeleteRedundantAsync();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
