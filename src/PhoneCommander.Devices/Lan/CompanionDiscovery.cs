using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PhoneCommander.Devices.Lan;

/// <summary>A companion that answered discovery.</summary>
public sealed record DiscoveredCompanion(string Id, string Name, string Host, int Port);

/// <summary>
/// Finds companions with one UDP datagram to the discovery port; each companion answers with its
/// id, name and HTTP port. The target address is the broadcast address unless the environment
/// variable PHONECOMMANDER_DISCOVERY_ADDRESS names another.
/// </summary>
public static class CompanionDiscovery
{
    public const int Port = 47633;
    public const string AddressVariable = "PHONECOMMANDER_DISCOVERY_ADDRESS";
    public const string Request = "PHONECOMMANDER_DISCOVER";

    public static async Task<IReadOnlyList<DiscoveredCompanion>> DiscoverAsync()
    {
        var setting = Environment.GetEnvironmentVariable(AddressVariable);
        var target = string.IsNullOrEmpty(setting) ? IPAddress.Broadcast : IPAddress.Parse(setting);
        using var udp = new UdpClient(target.AddressFamily) { EnableBroadcast = true };
        await udp.SendAsync(Encoding.UTF8.GetBytes(Request), new IPEndPoint(target, Port));

        var found = new Dictionary<string, DiscoveredCompanion>();
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(window.Token);
                try
                {
                    if (JsonSerializer.Deserialize<DiscoveredCompanion>(reply.Buffer, CompanionPairingClient.Json) is { Id: not null } c)
                        found[c.Id] = c with { Host = reply.RemoteEndPoint.Address.ToString() };
                }
                catch (JsonException) { /* not a companion */ }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException) { }
        return found.Values.ToList();
    }
}
