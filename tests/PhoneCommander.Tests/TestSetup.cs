/*
 * Sets up the whole test assembly: it registers a headless Avalonia app, and a module initializer
 * points process-wide environment variables at a temporary root that is deleted when the process
 * exits. TestPhone makes a devices folder holding one storage folder and points
 * PHONECOMMANDER_WPD_DEVICES at it until it is disposed. TestCompanion runs a CompanionServer on
 * loopback, captures its console output and pairs with the last PIN printed there. Helpers give
 * each test its own uniquely named folder and let it write nested files.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Companion;

[assembly: AvaloniaTestApplication(typeof(PhoneCommander.Tests.TestSetup))]
// The phone stand-in and the settings are chosen through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneCommander.Tests;

public static class TestSetup
{
    /// <summary>
    /// The headless platform lets AvaloniaFact tests run without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PhoneCommander.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Every folder a test makes lies under this one, removed when the run ends.</summary>
    private static readonly string Root = Directory.CreateTempSubdirectory("pc-tests").FullName;

    /// <summary>
    /// A module initializer runs before any code in the test assembly, so the variables are in
    /// place before the first test.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        // XDG_CONFIG_HOME is pointed at an empty temporary folder, so configuration read or
        // written during the run stays under Root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
        Environment.SetEnvironmentVariable("PHONECOMMANDER_DISCOVERY_ADDRESS", "127.0.0.1");
        // With no devices folder set, no phone is present until a TestPhone sets one.
        Environment.SetEnvironmentVariable("PHONECOMMANDER_WPD_DEVICES", null);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call returns a new, empty
    /// folder.
    /// </summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public static string Write(string folder, string relative, string content)
    {
        var path = Path.Combine(folder, relative);
        // Parent folders are created first, so a relative path such as DCIM/Camera/x.txt works in
        // an empty folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }
}

/// <summary>A phone plugged in through the WPD stand-in: a folder under PHONECOMMANDER_WPD_DEVICES.</summary>
public sealed class TestPhone : IDisposable
{
    /// <summary>
    /// The storage folder's name becomes the device's display name; a TestPhone("Pixel 8") is
    /// expected to show up as "Pixel 8".
    /// </summary>
    public TestPhone(string name = "Pixel")
    {
        Devices = TestSetup.NewFolder();
        Storage = Directory.CreateDirectory(Path.Combine(Devices, name)).FullName;
        Environment.SetEnvironmentVariable("PHONECOMMANDER_WPD_DEVICES", Devices);
    }

    public string Devices { get; }
    public string Storage { get; }

    public string Write(string relative, string content) => TestSetup.Write(Storage, relative, content);

    /// <summary>
    /// Asserts that the connection succeeds, so a TestPhone must be alive when this is called.
    /// </summary>
    public static async Task<PhoneCommander.Devices.Wpd.WpdDeviceProvider> ConnectAsync()
    {
        var provider = new PhoneCommander.Devices.Wpd.WpdDeviceProvider();
        Assert.True(await provider.ConnectAsync());
        return provider;
    }

    /// <summary>
    /// The variable is cleared before the folder is deleted, so later providers see no device.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PHONECOMMANDER_WPD_DEVICES", null);
        Directory.Delete(Devices, true);
    }
}

/// <summary>The companion stand-in serving a folder on loopback; it records the PINs it prints.</summary>
public sealed class TestCompanion : IDisposable
{
    private readonly StringWriter _console = new();
    private readonly CompanionServer _server;

    public TestCompanion(int port = 0)
    {
        Folder = TestSetup.NewFolder();
        Port = port != 0 ? port : FreePort();
        // The server may write from other threads, so it gets a synchronized wrapper around the
        // StringWriter.
        _server = new CompanionServer(Folder, Port, "Companion phone", TextWriter.Synchronized(_console));
        _server.Start();
    }

    public string Folder { get; }
    public int Port { get; }
    public string Id => _server.Id;
    /// <summary>
    /// Takes the last "PIN" followed by six digits in the captured output, which is the most recent
    /// PIN. If none has been printed, indexing an empty match collection throws.
    /// </summary>
    public string LastPin => System.Text.RegularExpressions.Regex.Matches(_console.ToString(), @"PIN (\d{6})")[^1].Groups[1].Value;

    /// <summary>
    /// LastPin is read only after StartAsync has returned, and ConfirmAsync needs both the session
    /// and that PIN.
    /// </summary>
    public async Task<string> PairAsync()
    {
        var session = await Devices.Lan.CompanionPairingClient.StartAsync("127.0.0.1", Port, "test pc");
        var result = await Devices.Lan.CompanionPairingClient.ConfirmAsync("127.0.0.1", Port, session!, LastPin);
        return result!.Token;
    }

    /// <summary>
    /// Binds loopback port 0 so the OS assigns a free port, reads that port and releases it for the
    /// server.
    /// </summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // The server is disposed before its folder is deleted.
        _server.Dispose();
        Directory.Delete(Folder, true);
    }
}
