/*
 * Drives MainWindowViewModel against a TestCompanion on loopback to check when the phone pane
 * moves onto the companion and when USB takes it back. Tokens come from the companion's PairAsync,
 * and saved pairings are put in through Settings.UpsertCompanion before auto-reconnect runs, with
 * discovery turned on only where the saved address is out of date.
 */
using PhoneCommander.Desktop.ViewModels;
using PhoneCommander.Devices.Lan;

namespace PhoneCommander.Tests;

public class CompanionConnectionTests
{
    [Fact]
    public async Task Connecting_a_companion_puts_the_phone_pane_on_its_files_and_usb_takes_it_back()
    {
        using var companion = new TestCompanion();
        TestSetup.Write(companion.Folder, "DCIM/photo.jpg", "jpg");
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();

        await vm.ConnectCompanionAsync("127.0.0.1", companion.Port, await companion.PairAsync(), "Companion phone");

        Assert.True(vm.IsOnCompanion);
        Assert.Equal("Companion phone", vm.DevicePane.Info!.DisplayName);
        Assert.Equal("photo.jpg", Assert.Single(vm.DevicePane.Entries).Name);

        // No TestPhone exists in this test, so after switching to USB the pane has no device info.
        await vm.SwitchToUsbAsync();
        Assert.False(vm.IsOnCompanion);
        Assert.Null(vm.DevicePane.Info);
    }

    [Fact]
    public async Task Auto_reconnect_uses_a_saved_pairing_only_when_the_id_matches()
    {
        using var companion = new TestCompanion();
        var token = await companion.PairAsync();
        var stranger = new MainWindowViewModel();
        // This pairing has a valid token and the right port but an id the companion does not
        // report, so the refusal shows that the id, not the token alone, decides.
        stranger.Settings.UpsertCompanion("another-id", "Other", "127.0.0.1", companion.Port, token);

        await stranger.TryAutoReconnectCompanionAsync(useDiscovery: false);
        Assert.False(stranger.IsOnCompanion);

        var vm = new MainWindowViewModel();
        vm.Settings.UpsertCompanion(companion.Id, "Companion phone", "127.0.0.1", companion.Port, token);
        await vm.TryAutoReconnectCompanionAsync(useDiscovery: false);
        Assert.True(vm.IsOnCompanion);
        Assert.Equal("Companion phone", vm.DevicePane.Info!.DisplayName);
    }

    [Fact]
    public async Task Auto_reconnect_finds_a_moved_companion_through_discovery_and_saves_its_address()
    {
        using var companion = new TestCompanion(CompanionDiscovery.Port);
        var vm = new MainWindowViewModel();
        // The saved port is a free one with nothing listening, so only discovery can find the
        // companion, which listens on the discovery port; the saved entry must then hold that
        // port.
        vm.Settings.UpsertCompanion(companion.Id, "Companion phone", "127.0.0.1", TestCompanion.FreePort(), await companion.PairAsync());

        await vm.TryAutoReconnectCompanionAsync(useDiscovery: true);

        Assert.True(vm.IsOnCompanion);
        Assert.Equal(CompanionDiscovery.Port, vm.Settings.Companions[0].Port);
    }

    [Fact]
    public async Task A_usb_phone_plugged_in_takes_over_from_the_companion()
    {
        using var companion = new TestCompanion();
        var vm = new MainWindowViewModel();
        await vm.ConnectCompanionAsync("127.0.0.1", companion.Port, await companion.PairAsync(), "Companion phone");
        // Before any USB phone exists, preempting must keep the companion.
        await vm.TryPreemptWithUsbAsync();
        Assert.True(vm.IsOnCompanion);

        // Creating the TestPhone makes a USB device present, so the next preempt moves the pane to
        // the default provider.
        using var phone = new TestPhone("Cable phone");
        await vm.TryPreemptWithUsbAsync();

        Assert.False(vm.IsOnCompanion);
        Assert.Same(vm.DefaultProvider, vm.DevicePane.Provider);
        Assert.Equal("Cable phone", vm.DevicePane.Info!.DisplayName);
    }
}
