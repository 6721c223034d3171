/*
 * Tests the main window and its view models. The tests marked AvaloniaFact show the real window
 * under Avalonia's headless runner and raise click events on its controls; the others call
 * MainWindowViewModel and LocalPaneViewModel directly. A TestPhone gives a USB phone whose storage
 * folder the tests write to and inspect, while PC folders come from TestSetup. Phone operations
 * return null on success and otherwise a localized status text, which the tests compare with
 * entries from Loc.Instance.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PhoneCommander.Core.Devices;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;
using PhoneCommander.Desktop.Views;

namespace PhoneCommander.Tests;

public class MainWindowTests
{
    private static async Task<MainWindowViewModel> StartAsync(string pcFolder)
    {
        // The view model is initialized before the PC pane is pointed at the folder, so each test
        // starts on a known local folder with whatever phone the test has already set up.
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();
        vm.LocalPane.GoToDrive(pcFolder);
        return vm;
    }

    /// <summary>Shows the main window and waits until its phone pane lists the phone's files.</summary>
    private static async Task<MainWindow> ShowAsync(MainWindowViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Loading is asynchronous, so this runs queued UI jobs and waits 50 ms up to 100 times,
        // about 5 seconds; it returns even if nothing arrived, leaving the assertions to report
        // it.
        for (int i = 0; i < 100 && vm.DevicePane.Entries.Count == 0; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        return window;
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice, which fails the test at the lookup.
    /// </summary>
    private static PaneEntry PhoneEntry(MainWindowViewModel vm, string name) => vm.DevicePane.Entries.Single(e => e.Name == name);

    [AvaloniaFact]
    public async Task The_main_window_shows_both_panes_and_its_drive_buttons_open_a_drive()
    {
        using var phone = new TestPhone("Pixel 8");
        phone.Write("DCIM/a.jpg", "jpeg");
        var vm = new MainWindowViewModel();
        var window = await ShowAsync(vm);

        Assert.Equal("Pixel 8", vm.DevicePane.Title);
        Assert.Equal("a.jpg", Assert.Single(window.FindControl<ListBox>("DeviceList")!.Items.Cast<PaneEntry>()).Name);
        Assert.NotEmpty(window.FindControl<ListBox>("LocalList")!.Items);
        Assert.Equal(Loc.Instance.AvailableLanguages.Count, window.FindControl<MenuItem>("LangMenu")!.Items.Count);
        // The first button with a string Tag is taken as a drive button; its Tag is the drive
        // path, which the local pane must show after the click.
        var drive = window.GetVisualDescendants().OfType<Button>().First(b => b.Tag is string);
        drive.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(vm.LocalPane.Drives.First(d => d.Path == (string)drive.Tag!).Path, vm.LocalPane.CurrentPath);
        window.Close();
    }

    [Fact]
    public async Task Copy_and_move_bring_phone_files_to_the_pc_folder()
    {
        using var phone = new TestPhone();
        phone.Write("DCIM/a.jpg", "photo a");
        phone.Write("DCIM/b.jpg", "photo b");
        var pc = TestSetup.NewFolder();
        var vm = await StartAsync(pc);

        // Copying leaves the file on the phone, while moving below must delete it there and
        // refresh both panes.
        Assert.Null(await vm.CopyToLocalAsync(new[] { PhoneEntry(vm, "a.jpg") }));
        Assert.Equal("photo a", File.ReadAllText(Path.Combine(pc, "a.jpg")));
        Assert.True(File.Exists(Path.Combine(phone.Storage, "DCIM", "a.jpg")));

        Assert.Null(await vm.MoveToLocalAsync(new[] { PhoneEntry(vm, "b.jpg") }));
        Assert.Equal("photo b", File.ReadAllText(Path.Combine(pc, "b.jpg")));
        Assert.False(File.Exists(Path.Combine(phone.Storage, "DCIM", "b.jpg")));
        Assert.DoesNotContain(vm.DevicePane.Entries, e => e.Name == "b.jpg");
        Assert.Contains(vm.LocalPane.Entries, e => e.Name == "b.jpg");
    }

    [Fact]
    public async Task Upload_puts_a_pc_file_on_the_phone_and_delete_removes_it()
    {
        using var phone = new TestPhone();
        var pc = TestSetup.NewFolder();
        TestSetup.Write(pc, "report.pdf", "pdf data");
        var vm = await StartAsync(pc);

        Assert.Null(await vm.UploadToDeviceAsync(vm.LocalPane.Entries.Where(e => e.Name == "report.pdf").ToList()));
        Assert.Equal("pdf data", File.ReadAllText(Path.Combine(phone.Storage, "report.pdf")));
        Assert.Equal("report.pdf", Assert.Single(vm.DevicePane.Entries).Name);

        Assert.Null(await vm.DeleteFromDeviceAsync(new[] { PhoneEntry(vm, "report.pdf") }));
        Assert.False(File.Exists(Path.Combine(phone.Storage, "report.pdf")));
        Assert.Empty(vm.DevicePane.Entries);
    }

    [Fact]
    public async Task Phone_operations_refuse_empty_selections_and_names_that_leave_the_folder()
    {
        using var phone = new TestPhone();
        var pc = TestSetup.NewFolder();
        var vm = await StartAsync(pc);
        // A folder alone counts as no phone file for copy, move and delete, and as no PC item for
        // upload.
        var folderOnly = new[] { new PaneEntry { Name = "DCIM", Path = "DCIM", IsDirectory = true } };

        Assert.Equal(Loc.Instance["st.noPhoneSel"], await vm.CopyToLocalAsync(folderOnly));
        Assert.Equal(Loc.Instance["st.noPhoneSel"], await vm.MoveToLocalAsync(folderOnly));
        Assert.Equal(Loc.Instance["st.noPhoneSel"], await vm.DeleteFromDeviceAsync(folderOnly));
        Assert.Equal(Loc.Instance["st.noPcItemSel"], await vm.UploadToDeviceAsync(folderOnly));

        phone.Write("evil.txt", "x");
        // The name tries to climb out of the PC folder while the path points at a real phone file,
        // so the copy must fail with the copy error and write nothing into the parent folder.
        var escaping = PaneEntry.FromDevice(new DeviceItem { Name = "../evil.txt", Path = "evil.txt", SizeBytes = 1 });
        var error = await vm.CopyToLocalAsync(new[] { escaping });
        // Formatting the message with an empty detail and trimming it leaves the prefix that every
        // copy error starts with.
        Assert.StartsWith(Loc.Instance.F("st.copyErr", "").TrimEnd(), error);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(pc)!, "evil.txt")));

        vm.LocalPane.GoToDrive(Path.Combine(pc, "missing"));
        // A PC folder that does not exist is reported before any file is copied, even for a
        // harmless name.
        Assert.Equal(Loc.Instance["st.noPcTarget"], await vm.CopyToLocalAsync(new[] { PaneEntry.FromDevice(escaping.Item! with { Name = "e.txt" }) }));
    }

    [Fact]
    public async Task Without_a_phone_upload_says_so_and_refresh_connects_one_plugged_in_later()
    {
        var pc = TestSetup.NewFolder();
        TestSetup.Write(pc, "a.txt", "a");
        var vm = await StartAsync(pc);
        Assert.Null(vm.DevicePane.Info);
        // Without a phone, upload answers with the no-device text instead of failing.
        Assert.Equal(Loc.Instance["device.none"], await vm.UploadToDeviceAsync(vm.LocalPane.Entries.Where(e => !e.IsDirectory).ToList()));

        using var phone = new TestPhone("Later");
        // Refreshing the phone pane must connect a phone that appeared after start-up.
        await vm.DevicePane.RefreshAsync();
        Assert.Equal("Later", vm.DevicePane.Info!.DisplayName);
    }

    [Fact]
    public async Task The_phone_pane_filters_photos_and_videos()
    {
        using var phone = new TestPhone();
        phone.Write("DCIM/a.jpg", "1");
        phone.Write("DCIM/b.mov", "2");
        phone.Write("Music/c.mp3", "3");
        var vm = await StartAsync(TestSetup.NewFolder());

        vm.DevicePane.SelectFilter(DeviceFilter.Photo);
        Assert.Equal("a.jpg", Assert.Single(vm.DevicePane.Entries).Name);
        vm.DevicePane.SelectFilter(DeviceFilter.Video);
        // Extension is compared as upper-case with no dot, so b.mov shows "MOV".
        Assert.Equal("MOV", Assert.Single(vm.DevicePane.Entries).Extension);
        vm.DevicePane.SelectFilter(DeviceFilter.All);
        Assert.Equal(3, vm.DevicePane.Entries.Count);
    }

    [Fact]
    public void The_pc_pane_creates_opens_goes_up_and_deletes()
    {
        var pc = TestSetup.NewFolder();
        TestSetup.Write(pc, "notes.txt", "n");
        var pane = new LocalPaneViewModel();
        pane.GoToDrive(pc);

        pane.CreateFolder("Photos");
        var folder = pane.Entries.Single(e => e.Name == "Photos");
        pane.Open(folder);
        Assert.Equal(Path.Combine(pc, "Photos"), pane.CurrentPath);
        // Photos is empty, so its only entry is the parent entry, which leads back up.
        Assert.True(pane.Entries.Single().IsParent);

        pane.Open(pane.Entries.Single());
        Assert.Equal(pc, pane.CurrentPath);
        pane.DeleteEntry(pane.Entries.Single(e => e.Name == "Photos"));
        pane.DeleteEntry(pane.Entries.Single(e => e.Name == "notes.txt"));
        Assert.False(Directory.Exists(Path.Combine(pc, "Photos")));
        Assert.True(Assert.Single(pane.Entries).IsParent);

        // ".." at a drive root goes back to the drive list.
        pane.GoToDrive(Path.GetPathRoot(pc)!);
        pane.Open(pane.Entries[0]);
        // An empty current path stands for the drive list.
        Assert.Equal(string.Empty, pane.CurrentPath);
    }

    [AvaloniaFact]
    public async Task The_conversion_dialog_browses_a_drive_root()
    {
        using var phone = new TestPhone();
        phone.Write("DCIM/a.heic", "heic");
        var window = await ShowAsync(new MainWindowViewModel());
        // All phone entries are selected first, then the HEIC conversion menu item is clicked,
        // which opens the dialog as a window owned by the main window.
        window.FindControl<ListBox>("DeviceList")!.SelectAll();
        window.GetLogicalDescendants().OfType<MenuItem>().Single(m => (string?)m.Header == Loc.Instance["menu.convHeic"])
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var dialog = window.OwnedWindows.Single();
        Button Labelled(string text) => dialog.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == text);

        // "▾" opens the drive choices and "/" picks the root; the check for a "/tmp" node expects
        // a Unix-style file system.
        Labelled("▾").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Labelled("/").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("/", dialog.GetLogicalDescendants().OfType<TextBox>().First().Text);
        Assert.Contains(dialog.GetLogicalDescendants().OfType<ListBox>().Single().Items, node => node!.ToString()!.Contains("/tmp"));
        dialog.Close();
        window.Close();
    }
}
