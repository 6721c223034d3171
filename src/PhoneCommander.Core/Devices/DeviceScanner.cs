/*
 * Collects every file under a folder with an iterative depth-first walk. A stack of folder paths
 * is popped, each folder is listed through the provider, its subfolders are pushed back and its
 * files are gathered. Folder count, file count and byte total are reported after each listing, and
 * cancellation is checked before each one.
 */
namespace PhoneCommander.Core.Devices;

/// <summary>Walks the device's folders through its provider.</summary>
public static class DeviceScanner
{
    /// <summary>Every file under <paramref name="root"/> (null = device root), with running counts.</summary>
    public static async Task<IReadOnlyList<DeviceItem>> ScanFilesAsync(
        IDeviceProvider provider, string? root, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var files = new List<DeviceItem>();
        var pending = new Stack<string?>();
        // A null root is pushed as is, so the device root is the first folder listed.
        pending.Push(root);
        int folders = 0;
        long bytes = 0;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var item in await provider.ListAsync(pending.Pop(), ct))
            {
                if (item.IsDirectory)
                {
                    folders++;
                    pending.Push(item.Path);
                }
                else
                {
                    files.Add(item);
                    bytes += item.SizeBytes;
                }
            }
            // Counts cover the folders found so far, including ones still waiting on the stack.
            progress?.Report(new ScanProgress(folders, files.Count, bytes));
        }
        return files;
    }
}
