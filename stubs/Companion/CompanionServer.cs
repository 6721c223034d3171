// STAND-IN for the companion app that runs on the phone. It serves a folder as the phone's
// storage over HTTP + JSON on a port (default 47633) and answers UDP discovery on the same port
// number. Pairing: POST /pair/start prints a PIN on the console, POST /pair/confirm with that PIN
// gives a token; every file call needs "Authorization: Bearer <token>". The id is stable: it is
// derived from the served folder's full path. Tokens live in memory only.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Companion;

public sealed class CompanionServer : IDisposable
{
    public const int DefaultPort = 47633;
    private const string DiscoveryRequest = "PHONECOMMANDER_DISCOVER";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _root;
    private readonly int _port;
    private readonly string _name;
    private readonly TextWriter _log;
    private readonly HttpListener _http = new();
    private readonly ConcurrentDictionary<string, string> _sessions = new();
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private UdpClient? _udp;

    public CompanionServer(string folder, int port, string name, TextWriter log)
    {
        _root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        _port = port;
        _name = name;
        _log = log;
        Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_root)))[..16].ToLowerInvariant();
    }

    public string Id { get; }

    public void Start()
    {
        _http.Prefixes.Add($"http://+:{_port}/");
        _http.Start();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
        _ = Task.Run(ServeHttpAsync);
        _ = Task.Run(ServeDiscoveryAsync);
    }

    public void Dispose()
    {
        _http.Close();
        _udp?.Dispose();
    }

    private async Task ServeDiscoveryAsync()
    {
        var reply = JsonSerializer.SerializeToUtf8Bytes(new { id = Id, name = _name, port = _port }, Json);
        try
        {
            while (true)
            {
                var request = await _udp!.ReceiveAsync();
                if (Encoding.UTF8.GetString(request.Buffer) == DiscoveryRequest)
                    await _udp.SendAsync(reply, request.RemoteEndPoint);
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
    }

    private async Task ServeHttpAsync()
    {
        try
        {
            while (true)
            {
                var context = await _http.GetContextAsync();
                _ = Task.Run(() => HandleAsync(context));
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or HttpListenerException or InvalidOperationException) { }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
        try
        {
            switch (route)
            {
                case "GET /info":
                    await WriteJsonAsync(response, new { id = Id, name = _name });
                    return;
                case "POST /pair/start":
                {
                    var body = await ReadJsonAsync(request);
                    string session = NewSecret(8), pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    _sessions[session] = pin;
                    _log.WriteLine($"Pairing request from {Text(body, "pcName")}: PIN {pin}");
                    await WriteJsonAsync(response, new { session });
                    return;
                }
                case "POST /pair/confirm":
                {
                    var body = await ReadJsonAsync(request);
                    // A session allows one try: a wrong PIN ends it.
                    if (!_sessions.TryRemove(Text(body, "session") ?? string.Empty, out var pin) || pin != Text(body, "pin"))
                    {
                        response.StatusCode = 403;
                        return;
                    }
                    var token = NewSecret(32);
                    _tokens[token] = true;
                    _log.WriteLine("Paired.");
                    await WriteJsonAsync(response, new { id = Id, name = _name, token });
                    return;
                }
            }

            var auth = request.Headers["Authorization"];
            if (auth is null || !auth.StartsWith("Bearer ") || !_tokens.ContainsKey(auth["Bearer ".Length..]))
            {
                response.StatusCode = 401;
                return;
            }
            var path = request.QueryString["path"] ?? string.Empty;
            switch (route)
            {
                case "GET /device":
                    var drive = new DriveInfo(Path.GetPathRoot(_root)!);
                    await WriteJsonAsync(response, new
                    {
                        displayName = _name, osVersion = RuntimeInformation.OSDescription,
                        totalStorageBytes = drive.TotalSize, freeStorageBytes = drive.AvailableFreeSpace
                    });
                    break;
                case "GET /list":
                    var dir = new DirectoryInfo(Resolve(path));
                    if (!dir.Exists) throw new DirectoryNotFoundException(path);
                    await WriteJsonAsync(response, dir.EnumerateFileSystemInfos().Select(i => new
                    {
                        name = i.Name, path = Path.GetRelativePath(_root, i.FullName).Replace('\\', '/'),
                        isDirectory = i is DirectoryInfo, sizeBytes = i is FileInfo f ? f.Length : 0,
                        modified = new DateTimeOffset(i.LastWriteTime)
                    }));
                    break;
                case "GET /file":
                    await using (var file = File.OpenRead(Resolve(path)))
                    {
                        response.ContentLength64 = file.Length;
                        await file.CopyToAsync(response.OutputStream);
                    }
                    break;
                case "PUT /file":
                    await using (var file = File.Create(Resolve(path)))
                        await request.InputStream.CopyToAsync(file);
                    _log.WriteLine("Received " + path);
                    break;
                case "DELETE /file":
                    File.Delete(Resolve(path, mustExist: true));
                    _log.WriteLine("Deleted " + path);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            response.StatusCode = 404;
        }
        catch (Exception e)
        {
            response.StatusCode = e is UnauthorizedAccessException ? 403 : 500;
            _log.WriteLine($"{route}: {e.Message}");
        }
        finally
        {
            response.Close();
        }
    }

    /// <summary>A '/'-separated path inside the served folder ("" = the folder itself).</summary>
    private string Resolve(string path, bool mustExist = false)
    {
        var full = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
        if (full != _root && !full.StartsWith(_root + Path.DirectorySeparatorChar))
            throw new UnauthorizedAccessException("Outside the phone: " + path);
        if (mustExist && !File.Exists(full)) throw new FileNotFoundException(path);
        return full;
    }

    private static string NewSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.GetString() : null;

    private static async Task<JsonElement> ReadJsonAsync(HttpListenerRequest request)
    {
        try { return await JsonSerializer.DeserializeAsync<JsonElement>(request.InputStream); }
        catch (JsonException) { return default; }
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }
}
