/*
 * Runs the scan and duplicate view models against a phone folder made by TestPhone, then checks
 * their lists, their localized totals and the files left on disk. Files are written into the
 * phone's storage, a provider connects, and the view model works through that provider. The last
 * test builds both view models on a provider with no device folder configured and checks the
 * status text they report.
 */
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;
using PhoneCommander.Devices.Wpd;

namespace PhoneCommander.Tests;

public class PhoneToolsTests
{
    [Fact]
    public async Task Scan_lists_files_largest_first_with_kind_totals_and_deletes_a_selection()
    {
        using var phone = new TestPhone();
        // The sizes are 2, 10 and 5 bytes, so largest first gives big.jpg, clip.mp4, small.jpg.
        phone.Write("DCIM/small.jpg", "12");
        phone.Write("DCIM/big.jpg", "1234567890");
        phone.Write("Movies/clip.mp4", "12345");
        var vm = new ScanViewModel(await TestPhone.ConnectAsync());

        await vm.ScanAsync();

        Assert.Equal(new[] { "big.jpg", "clip.mp4", "small.jpg" }, vm.Files.Select(f => f.Name));
        // The photos add up to 2 files and 2 + 10 = 12 B, and the video to 1 file and 5 B.
        Assert.Equal(new[] { Loc.Instance.F("scan.kindTotal", Loc.Instance["kind.Photo"], 2, "12 B"),
            Loc.Instance.F("scan.kindTotal", Loc.Instance["kind.Video"], 1, "5 B") }, vm.Totals);

        // After big.jpg is deleted the photos total only 2 B, so the 5 B video total is expected
        // first.
        await vm.DeleteAsync(new[] { vm.Files[0] });

        Assert.False(File.Exists(Path.Combine(phone.Storage, "DCIM", "big.jpg")));
        Assert.Equal(new[] { "clip.mp4", "small.jpg" }, vm.Files.Select(f => f.Name));
        Assert.Equal(Loc.Instance.F("scan.kindTotal", Loc.Instance["kind.Video"], 1, "5 B"), vm.Totals[0]);
    }

    [Fact]
    public async Task Duplicates_are_found_then_the_redundant_copy_is_deleted()
    {
        using var phone = new TestPhone();
        // Two files share the same 10 bytes, and a third has the same size but different content,
        // so only the first two form a group.
        phone.Write("DCIM/a.jpg", "same bytes");
        phone.Write("Backup/a.jpg", "same bytes");
        phone.Write("other.jpg", "diff bytes");
        var vm = new DuplicatesViewModel(await TestPhone.ConnectAsync());

        await vm.FindAsync();

        Assert.Equal(2, vm.Rows.Count);
        Assert.True(vm.Rows[0].Keep);
        Assert.False(vm.Rows[1].Keep);
        Assert.Equal(Loc.Instance.F("dp.summary", 1, "10 B"), vm.Summary);
        // The path is captured first because the rows are cleared once the redundant copy is
        // deleted.
        var redundant = Path.Combine(phone.Storage, vm.Rows[1].Item.Path);

        await vm.DeleteRedundantAsync();

        Assert.False(File.Exists(redundant));
        Assert.Single(Directory.GetFiles(phone.Storage, "a.jpg", SearchOption.AllDirectories));
        Assert.Empty(vm.Rows);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public async Task Without_a_phone_the_tools_say_so()
    {
        // No TestPhone is alive here, so PHONECOMMANDER_WPD_DEVICES is unset and no device can be
        // found.
        var duplicates = new DuplicatesViewModel(new WpdDeviceProvider());
        await duplicates.FindAsync();
        Assert.Equal(Loc.Instance["device.none"], duplicates.Status);
        // With nothing found, the delete reports that there is nothing to remove.
        await duplicates.DeleteRedundantAsync();
        Assert.Equal(Loc.Instance["dp.nothing"], duplicates.Status);

        var scan = new ScanViewModel(new WpdDeviceProvider());
        await scan.ScanAsync();
        Assert.Equal(Loc.Instance["device.none"], scan.Status);
    }
}
