/*
 * Reaches the phone's companion app over HTTP through one client whose base address comes from the
 * host and port and which sends the pairing token as a bearer header on every request.
 * ConnectAsync probes the "device" endpoint and sets IsConnected. GetInfoAsync returns null until
 * a probe has succeeded, while listing, reading, uploading and deleting send their requests either
 * way. Paths travel as an escaped "path" query value, and the HTTP verb chooses the file
 * operation. Uploads stream through a private content class that passes a progress sink to the
 * copy.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using PhoneCommander.Core.Devices;

namespace PhoneCommander.Devices.Lan;

/// <summary>The phone's companion app over the network (HTTP + JSON, bearer token from pairing).</summary>
public sealed class LanCompanionProvider : IDeviceProvider, IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly HttpClient _http;

    public LanCompanionProvider(string host, int port, string token)
    {
        _host = host;
        _port = port;
        // The timeout is infinite so that long transfers are not cut off by HttpClient's default
        // limit; only ConnectAsync sets its own limit, and the other calls stop only through their
        // cancellation token.
        _http = new HttpClient { BaseAddress = CompanionPairingClient.BaseUri(host, port), Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public bool IsConnected { get; private set; }
    public bool SupportsUpload => true;
    public string? UploadFolder => string.Empty;

    /// <summary>
    /// This goes through the static info lookup with host and port only, without the token, so it
    /// reports whether something answers there, not whether the pairing is accepted.
    /// </summary>
    public async Task<bool> IsDevicePresentAsync() => await CompanionPairingClient.GetInfoAsync(_host, _port) != null;

    /// <summary>False when nothing answers or the companion refuses the token.</summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            // A 5-second expiry surfaces as OperationCanceledException (TaskCanceledException
            // derives from it), which the filter below turns into false.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await _http.GetAsync("device", timeout.Token);
            // Assigning and returning in one step means a failed later probe, such as a 401 for a
            // refused token, also clears an earlier connection.
            return IsConnected = response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            return IsConnected = false;
        }
    }

    public async Task<DeviceInfo?> GetInfoAsync(CancellationToken ct = default) =>
        IsConnected ? await _http.GetFromJsonAsync<DeviceInfo>("device", CompanionPairingClient.Json, ct) : null;

    public async Task<IReadOnlyList<DeviceItem>> ListAsync(string? folder, CancellationToken ct = default)
    {
        var items = await _http.GetFromJsonAsync<List<DeviceItem>>(
            "list?path=" + Uri.EscapeDataString(folder ?? string.Empty), CompanionPairingClient.Json, ct);
        // A JSON null body becomes an empty list, and Kind is recomputed locally from the name and
        // directory flag, replacing whatever the companion sent.
        return (items ?? new List<DeviceItem>()).Select(i => i with { Kind = ItemKinds.Of(i.Name, i.IsDirectory) }).ToList();
    }

    public async Task<Stream> OpenReadAsync(DeviceItem item, CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once the headers arrive, so the caller's stream reads the
        // body as it comes instead of after it is buffered.
        var response = await _http.GetAsync(FileUri(item.Path), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(ct);
    }

    public async Task UploadAsync(Stream source, string folder, string name, IProgress<long>? progress, CancellationToken ct = default)
    {
        using var content = new ProgressContent(source, progress);
        using var response = await _http.PutAsync(FileUri(ItemKinds.Join(folder, name)), content, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(DeviceItem item)
    {
        using var response = await _http.DeleteAsync(FileUri(item.Path));
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Clearing the flag first makes GetInfoAsync return null afterwards instead of using the
        // disposed client.
        IsConnected = false;
        _http.Dispose();
    }

    /// <summary>
    /// Example: "DCIM/a b.jpg" gives "file?path=DCIM%2Fa%20b.jpg", because EscapeDataString also
    /// escapes the slash.
    /// </summary>
    private static string FileUri(string path) => "file?path=" + Uri.EscapeDataString(path);

    /// <summary>Request body that reports the bytes sent.</summary>
    private sealed class ProgressContent(Stream source, IProgress<long>? progress) : HttpContent
    {
        /// <summary>
        /// Dispose is not overridden, so disposing this content leaves the source stream open for
        /// its owner.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct) =>
            StreamCopy.CopyAsync(source, stream, progress, ct);

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, default);

        protected override bool TryComputeLength(out long length)
        {
            // A seekable source gives Content-Length as its remaining bytes, e.g. 5000 for a fresh
            // 5000-byte MemoryStream; returning false otherwise lets HttpClient send the body
            // without a length.
            length = source.CanSeek ? source.Length - source.Position : 0;
            return source.CanSeek;
        }
    }
}
