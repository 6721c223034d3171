using System.Net.Http.Json;
using System.Text.Json;

namespace PhoneCommander.Devices.Lan;

/// <summary>What a companion tells about itself before any pairing.</summary>
public sealed record CompanionInfo(string Id, string Name);

/// <summary>A pairing in progress: the phone shows its PIN meanwhile.</summary>
public sealed record CompanionPairingSession(string Session);

/// <summary>A finished pairing: the token opens the companion's files.</summary>
public sealed record CompanionPairingResult(string Id, string Name, string Token);

/// <summary>
/// The companion's unauthenticated calls: who it is, and PIN pairing. Every call gives null when
/// the companion does not answer or refuses.
/// </summary>
public static class CompanionPairingClient
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static Task<CompanionInfo?> GetInfoAsync(string host, int port) =>
        SendAsync<CompanionInfo>(HttpMethod.Get, host, port, "info", null);

    public static Task<CompanionPairingSession?> StartAsync(string host, int port, string pcName) =>
        SendAsync<CompanionPairingSession>(HttpMethod.Post, host, port, "pair/start", new { pcName });

    public static Task<CompanionPairingResult?> ConfirmAsync(string host, int port, CompanionPairingSession session, string pin) =>
        SendAsync<CompanionPairingResult>(HttpMethod.Post, host, port, "pair/confirm", new { session.Session, pin });

    internal static Uri BaseUri(string host, int port) => new UriBuilder(Uri.UriSchemeHttp, host, port).Uri;

    private static async Task<T?> SendAsync<T>(HttpMethod method, string host, int port, string path, object? body) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(BaseUri(host, port), path));
            if (body != null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await Http.SendAsync(request);
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(Json) : null;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or UriFormatException)
        {
            return null;
        }
    }
}
