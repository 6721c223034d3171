/*
 * Copies a stream in 80 KB chunks, reporting the running byte total after each write. If every
 * read fills the buffer, a 200000-byte source reports 81920, 163840 and 200000.
 */
namespace PhoneCommander.Core.Devices;

/// <summary>Stream copy that reports the bytes copied so far.</summary>
public static class StreamCopy
{
    public static async Task CopyAsync(Stream source, Stream destination, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            total += read;
            progress?.Report(total);
        }
    }
}
