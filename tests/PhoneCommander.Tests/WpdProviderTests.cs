/*
 * Tests WpdDeviceProvider over a TestPhone folder, along with the DeviceScanner, DuplicateFinder
 * and SizeFormatter that work through it. Each test writes files into the phone's storage,
 * connects a provider and checks the results, the progress reports or the changes on disk.
 * SyncProgress records each report as soon as it is made, so the lists are complete when the
 * assertions read them.
 */
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;
using PhoneCommander.Devices.Wpd;

namespace PhoneCommander.Tests;

public class WpdProviderTests
{
    [Fact]
    public async Task Scanner_returns_every_file_under_nested_folders_with_counts()
    {
        using var phone = new TestPhone();
        phone.Write("a.txt", "12345");
        phone.Write("DCIM/Camera/b.jpg", "123");
        phone.Write("DCIM/Camera/Old/c.mp4", "1234567");
        // device.properties holds the device's properties and is not counted as a file, so the
        // scan finds 3 files of 5 + 3 + 7 = 15 bytes.
        File.WriteAllText(Path.Combine(phone.Storage, "device.properties"), "Model=X");
        var provider = await TestPhone.ConnectAsync();
        var reports = new List<ScanProgress>();

        // Passing null as the folder scans from the top of the storage, which is why the
        // root-level a.txt is included.
        var files = await DeviceScanner.ScanFilesAsync(provider, null, new SyncProgress<ScanProgress>(reports.Add), default);

        // Paths are relative to the storage and use forward slashes. Ordinal order puts "DCIM"
        // before "a.txt", and "Old" before "b.jpg", because upper-case letters sort first.
        Assert.Equal(new[] { "DCIM/Camera/Old/c.mp4", "DCIM/Camera/b.jpg", "a.txt" }, files.Select(f => f.Path).Order(StringComparer.Ordinal));
        Assert.Equal(new ScanProgress(3, 3, 15), reports[^1]);
        Assert.Equal(DeviceItemKind.Video, files.Single(f => f.Name == "c.mp4").Kind);
    }

    [Fact]
    public async Task DuplicateFinder_groups_identical_files_and_leaves_same_size_different_out()
    {
        using var phone = new TestPhone();
        // Three files share a size of 12 bytes but only two match in content, and small.txt is the
        // only file of its size.
        phone.Write("DCIM/a.jpg", "same content");
        phone.Write("Backup/a copy.jpg", "same content");
        phone.Write("other.jpg", "diff content");
        phone.Write("small.txt", "x");
        var provider = await TestPhone.ConnectAsync();
        var files = await DeviceScanner.ScanFilesAsync(provider, null, null, default);
        var reports = new List<(int Done, int Total, string Name)>();

        var groups = await DuplicateFinder.FindAsync(provider, files, new SyncProgress<(int, int, string)>(reports.Add), default);

        var group = Assert.Single(groups);
        Assert.Equal(new[] { "Backup/a copy.jpg", "DCIM/a.jpg" }, group.Items.Select(i => i.Path).Order());
        // One group of two identical 12-byte files wastes one extra copy, 12 bytes.
        Assert.Equal(12, group.WastedBytes);
        // Three reports with a total of 3 means only the three files that share a size are
        // compared; small.txt is skipped.
        Assert.Equal(3, reports.Count);
        Assert.Equal(3, reports[^1].Total);
    }

    [Fact]
    public async Task Info_comes_from_the_device_properties_and_its_disk()
    {
        using var phone = new TestPhone("Pixel 8");
        // PowerSource=AC is expected to read as charging, and PowerLevel becomes the battery
        // percentage.
        File.WriteAllText(Path.Combine(phone.Storage, "device.properties"),
            "Model=Pixel 8 Pro\nSerialNumber=SN1\nFirmwareVersion=14\nPowerLevel=76\nPowerSource=AC\n");
        var provider = await TestPhone.ConnectAsync();

        var info = await provider.GetInfoAsync();

        Assert.Equal("Pixel 8", info!.DisplayName);
        Assert.Equal(("Pixel 8 Pro", "SN1", "14", 76, true), (info.Model, info.SerialNumber, info.OsVersion, info.BatteryLevelPercent, info.IsCharging));
        // The storage figures come from the disk that holds the folder, so only their relation to
        // each other is checked.
        Assert.True(info.TotalStorageBytes > 0 && info.FreeStorageBytes <= info.TotalStorageBytes);
        // The properties file is the only thing in the storage, and it is not listed.
        Assert.Empty(await provider.ListAsync(null));
    }

    [Fact]
    public async Task A_phone_whose_folder_is_removed_is_no_longer_present()
    {
        // The provider is created before any phone exists and sees the folder once the TestPhone
        // sets the variable, without being recreated.
        var provider = new WpdDeviceProvider();
        Assert.False(await provider.ConnectAsync());
        var phone = new TestPhone();
        Assert.True(await provider.IsDevicePresentAsync());
        Assert.True(await provider.ConnectAsync());

        // Deleting the storage folder is enough for the provider to stop reporting the device as
        // present and to drop the connection.
        Directory.Delete(phone.Storage, true);

        Assert.False(await provider.IsDevicePresentAsync());
        Assert.False(provider.IsConnected);
        // The phone is disposed by hand because it was not created with using; its devices folder
        // still exists, so deleting it succeeds.
        phone.Dispose();
    }

    [Fact]
    public async Task Upload_then_delete_change_the_phone_folder()
    {
        using var phone = new TestPhone();
        phone.Write("Download/keep.txt", "k");
        var provider = await TestPhone.ConnectAsync();
        var progress = new List<long>();

        // The upload reports bytes sent, so the last report equals the 100,000 bytes written.
        await provider.UploadAsync(new MemoryStream(new byte[100_000]), "Download", "new.bin", new SyncProgress<long>(progress.Add));

        var target = Path.Combine(phone.Storage, "Download", "new.bin");
        Assert.Equal(100_000, new FileInfo(target).Length);
        Assert.Equal(100_000, progress[^1]);
        var uploaded = (await provider.ListAsync("Download")).Single(i => i.Name == "new.bin");
        await provider.DeleteAsync(uploaded);
        Assert.False(File.Exists(target));
        // A second delete of the same item throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => provider.DeleteAsync(uploaded));
    }

    [Fact]
    public async Task Reading_a_path_not_listed_yet_finds_it_through_its_folders()
    {
        using var phone = new TestPhone();
        phone.Write("DCIM/Camera/x.txt", "hello");
        var provider = await TestPhone.ConnectAsync();

        // The item was never returned by ListAsync, so the provider has to resolve
        // DCIM/Camera/x.txt folder by folder.
        await using var stream = await provider.OpenReadAsync(new DeviceItem { Name = "x.txt", Path = "DCIM/Camera/x.txt" });

        Assert.Equal("hello", await new StreamReader(stream).ReadToEndAsync());
    }

    [Fact]
    public void SizeFormatter_picks_the_unit()
    {
        Assert.Equal("0 B", SizeFormatter.ToHuman(0));
        // 1023 is below 1024, so it stays in bytes; 1536 / 1024 gives 1.5 KB, and larger values
        // show one decimal.
        Assert.Equal("1023 B", SizeFormatter.ToHuman(1023));
        Assert.Equal("1.5 KB", SizeFormatter.ToHuman(1536));
        Assert.Equal("3.2 MB", SizeFormatter.ToHuman((long)(3.2 * 1024 * 1024)));
    }
}

/// <summary>An IProgress that records on the reporting thread, so no report is still queued when the test reads.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Progress&lt;T&gt; posts each report through the captured SynchronizationContext or the
    /// thread pool, whereas this runs the callback inline on the caller's thread.
    /// </summary>
    public void Report(T value) => report(value);
}
