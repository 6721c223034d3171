/*
 * Exercises the LAN pieces directly against a TestCompanion on loopback: UDP discovery, the
 * pairing handshake, the cases that must be refused, and file operations through
 * LanCompanionProvider. LastPin gives the test the PIN the companion printed for the latest
 * pairing request, and PairAsync gives a ready token where pairing itself is not under test.
 */
using PhoneCommander.Core.Devices;
using PhoneCommander.Devices.Lan;

namespace PhoneCommander.Tests;

public class CompanionTests
{
    [Fact]
    public async Task Discovery_finds_the_companion_on_loopback()
    {
        // DiscoverAsync takes no port, so the companion has to listen on the fixed discovery port
        // to be found.
        using var companion = new TestCompanion(CompanionDiscovery.Port);

        var found = await CompanionDiscovery.DiscoverAsync();

        var c = Assert.Single(found);
        Assert.Equal((companion.Id, "Companion phone", "127.0.0.1", CompanionDiscovery.Port), (c.Id, c.Name, c.Host, c.Port));
    }

    [Fact]
    public async Task Pairing_with_the_printed_pin_gives_a_token_that_connects()
    {
        using var companion = new TestCompanion();
        var info = await CompanionPairingClient.GetInfoAsync("127.0.0.1", companion.Port);
        Assert.Equal(new CompanionInfo(companion.Id, "Companion phone"), info);

        var session = await CompanionPairingClient.StartAsync("127.0.0.1", companion.Port, "test pc");
        var result = await CompanionPairingClient.ConfirmAsync("127.0.0.1", companion.Port, session!, companion.LastPin);

        Assert.Equal(companion.Id, result!.Id);
        using var provider = new LanCompanionProvider("127.0.0.1", companion.Port, result.Token);
        Assert.True(await provider.ConnectAsync());
        Assert.Equal("Companion phone", (await provider.GetInfoAsync())!.DisplayName);
    }

    [Fact]
    public async Task Wrong_pin_unknown_token_and_silent_port_are_refused()
    {
        using var companion = new TestCompanion();
        var session = await CompanionPairingClient.StartAsync("127.0.0.1", companion.Port, "test pc");
        // Any PIN other than the printed one is wrong; this picks one of two fixed values that is
        // guaranteed to differ.
        var wrong = companion.LastPin == "000000" ? "111111" : "000000";

        Assert.Null(await CompanionPairingClient.ConfirmAsync("127.0.0.1", companion.Port, session!, wrong));
        // The session ended with the wrong try: the right PIN no longer works either.
        Assert.Null(await CompanionPairingClient.ConfirmAsync("127.0.0.1", companion.Port, session!, companion.LastPin));
        using var provider = new LanCompanionProvider("127.0.0.1", companion.Port, "made-up-token");
        Assert.False(await provider.ConnectAsync());
        // A free port with nothing listening must give null rather than an exception.
        Assert.Null(await CompanionPairingClient.GetInfoAsync("127.0.0.1", TestCompanion.FreePort()));
    }

    [Fact]
    public async Task List_read_upload_and_delete_act_on_the_served_folder()
    {
        using var companion = new TestCompanion();
        TestSetup.Write(companion.Folder, "DCIM/photo.heic", "picture");
        using var provider = new LanCompanionProvider("127.0.0.1", companion.Port, await companion.PairAsync());
        Assert.True(await provider.ConnectAsync());

        // The scan starts at the root and still finds the photo one folder down.
        var files = await DeviceScanner.ScanFilesAsync(provider, null, null, default);
        var photo = Assert.Single(files);
        // 7 is the byte length of "picture".
        Assert.Equal(("DCIM/photo.heic", 7L, DeviceItemKind.Photo), (photo.Path, photo.SizeBytes, photo.Kind));
        await using (var stream = await provider.OpenReadAsync(photo))
            Assert.Equal("picture", await new StreamReader(stream).ReadToEndAsync());

        var progress = new List<long>();
        // The last progress value must equal the full 5000 bytes once the upload has finished.
        await provider.UploadAsync(new MemoryStream(new byte[5000]), "DCIM", "up.bin", new SyncProgress<long>(progress.Add));
        Assert.Equal(5000, new FileInfo(Path.Combine(companion.Folder, "DCIM", "up.bin")).Length);
        Assert.Equal(5000, progress[^1]);

        await provider.DeleteAsync(photo);
        Assert.False(File.Exists(Path.Combine(companion.Folder, "DCIM", "photo.heic")));
        // A second delete of the same file gets a failure status, which EnsureSuccessStatusCode
        // raises as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.DeleteAsync(photo));
    }
}
