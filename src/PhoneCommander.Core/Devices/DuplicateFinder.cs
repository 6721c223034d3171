/*
 * Groups files by content. Only files that share a nonzero size with another file are opened. Each
 * of them is hashed with SHA-256 through the provider, and files whose size and hash both match
 * form a group. Progress counts hashed files against all candidates.
 */
using System.Security.Cryptography;

namespace PhoneCommander.Core.Devices;

/// <summary>Finds files with identical content: same size first, then the same SHA-256.</summary>
public static class DuplicateFinder
{
    public static async Task<IReadOnlyList<DuplicateGroup>> FindAsync(
        IDeviceProvider provider, IReadOnlyList<DeviceItem> files,
        IProgress<(int Done, int Total, string Name)>? progress, CancellationToken ct)
    {
        // Empty files are left out: they hold nothing to reclaim.
        var candidates = files.Where(f => !f.IsDirectory && f.SizeBytes > 0)
            .GroupBy(f => f.SizeBytes).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        var byHash = new Dictionary<(long, string), List<DeviceItem>>();
        int done = 0;
        foreach (var file in candidates)
        {
            ct.ThrowIfCancellationRequested();
            string hash;
            await using (var stream = await provider.OpenReadAsync(file, ct))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
            // Keying on size as well as hash keeps files of different sizes apart; for example,
            // two 4 MB photos with one hash share a list.
            var key = (file.SizeBytes, hash);
            if (!byHash.TryGetValue(key, out var list)) byHash[key] = list = new List<DeviceItem>();
            list.Add(file);
            progress?.Report((++done, candidates.Count, file.Name));
        }
        // Lists with one member hold unique content and are dropped.
        return byHash.Values.Where(l => l.Count > 1).Select(l => new DuplicateGroup(l)).ToList();
    }
}
