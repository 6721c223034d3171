/*
 * Runs ffmpeg as a child process. Its argument list holds the input, an optional duration cut,
 * then either a stream copy or a video re-encode with AAC audio, and the output path last.
 * Standard error is read in the background while the exit is awaited. Cancellation kills the
 * process tree and rethrows, and a nonzero exit becomes an exception carrying ffmpeg's error text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace PhoneCommander.Desktop.Services;

/// <summary>MOV to MP4 with ffmpeg from the PATH.</summary>
public static class MovConverter
{
    /// <summary>
    /// No bitrate copies the original streams; a bitrate re-encodes the video with
    /// <paramref name="codec"/> (an ffmpeg encoder name). <paramref name="maxSeconds"/> cuts the output.
    /// </summary>
    public static async Task ConvertAsync(string input, string dest, string? bitrate, string codec, int? maxSeconds, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("ffmpeg")
        {
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -y overwrites an existing destination without a prompt. ArgumentList passes each value
        // as a single argument, so paths containing spaces need no quoting.
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-y", "-i", input })
            psi.ArgumentList.Add(arg);
        // Placed after -i, so it limits the output length; for example, maxSeconds 10 adds "-t
        // 10".
        if (maxSeconds is int seconds)
        {
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(seconds.ToString(CultureInfo.InvariantCulture));
        }
        var encode = bitrate is null
            ? new[] { "-c", "copy" }
            : new[] { "-c:v", codec, "-b:v", bitrate, "-c:a", "aac" };
        foreach (var arg in encode) psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(dest);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start.");
        // The read starts before the wait, so a full stderr pipe cannot stall ffmpeg.
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends ffmpeg and its child processes. An exception here means the process
            // had already exited.
            try { process.Kill(true); } catch { /* already gone */ }
            throw;
        }
        if (process.ExitCode != 0)
        {
            var message = (await errors).Trim();
            // If ffmpeg wrote no error text, the exit code becomes the message.
            throw new InvalidOperationException(message.Length > 0 ? message : $"ffmpeg exited with code {process.ExitCode}.");
        }
    }
}
