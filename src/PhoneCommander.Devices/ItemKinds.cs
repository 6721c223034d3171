/*
 * Classifies device items by their lower-cased extension as photo, video, music or other; folders
 * are checked first. It also joins device paths with '/'. For example, "IMG_1.HEIC" yields
 * ".heic", a photo, and a name with no extension yields "" and falls to other. Join("DCIM/",
 * "a.jpg") trims the trailing slash and gives "DCIM/a.jpg".
 */
using PhoneCommander.Core.Devices;

namespace PhoneCommander.Devices;

/// <summary>Device item kind from the file extension.</summary>
internal static class ItemKinds
{
    public static DeviceItemKind Of(string name, bool isDirectory)
    {
        if (isDirectory) return DeviceItemKind.Folder;
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".heic" or ".heif" or ".webp" or ".dng"
                => DeviceItemKind.Photo,
            ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv" or ".3gp" or ".webm" or ".hevc"
                => DeviceItemKind.Video,
            ".mp3" or ".m4a" or ".aac" or ".flac" or ".wav" or ".ogg" or ".opus"
                => DeviceItemKind.Music,
            _ => DeviceItemKind.Other
        };
    }

    /// <summary>Joins a '/'-separated folder ("" = root) and a name.</summary>
    public static string Join(string? folder, string name) =>
        string.IsNullOrEmpty(folder) ? name : folder.TrimEnd('/') + "/" + name;
}
