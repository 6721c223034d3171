using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>
/// Static icon loading. PNG assets live in Assets/icons/ (folder, file, phone, smart_phone, desktop)
/// and Assets/icons/filetypes/ (per-extension <c>&lt;ext&gt;-file.png</c>). Per-extension icons
/// are resolved via <see cref="ForExtension"/> with a generic file fallback.
/// </summary>
public static class AppIcons
{
    public static Bitmap Folder { get; } = Load("folder.png");
    public static Bitmap File { get; } = Load("file.png");
    public static Bitmap Phone { get; } = Load("phone.png");
    public static Bitmap SmartPhone { get; } = Load("smart_phone.png");
    public static Bitmap Desktop { get; } = Load("desktop.png");
    public static Bitmap Cleanup { get; } = Load("cleanup.png");
    public static Bitmap Duplicate { get; } = Load("duplicate.png");
    public static Bitmap Convert { get; } = Load("file-conversion.png");
    public static Bitmap Encoding { get; } = Load("encoding.png");

    /// <summary>Known per-extension browser icons, preloaded into <see cref="FileTypes"/>.</summary>
    private static readonly string[] FileTypeNames = new[]
    {
        "apk", "avi", "css", "csv", "doc", "docx", "exe", "file", "flac", "gif", "heic",
        "html", "jpg", "js", "json", "md", "mkv", "mov", "mp3", "mp4", "pdf", "png",
        "ppt", "pptx", "rar", "svg", "txt", "wav", "xls", "xlsx", "xml", "zip",
    };

    /// <summary>
    /// Built in the type initializer, so one missing PNG makes the first access to AppIcons fail
    /// with a TypeInitializationException rather than falling back.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> FileTypes =
        FileTypeNames.ToDictionary(n => n, LoadFileType);

    /// <summary>
    /// Resolves the per-extension icon with alias rules (heif→heic, jpeg/webp/tiff→jpg, etc.).
    /// Falls back to the generic file icon when no matching PNG exists.
    /// </summary>
    public static Bitmap ForExtension(string extension)
    {
        // Each alias target must also be listed in FileTypeNames, otherwise the alias silently
        // falls through to the generic icon.
        var normalized = extension switch
        {
            "heif" => "heic",
            "jpeg" or "webp" or "tiff" or "bmp" or "dng" or "tif" => "jpg",
            "htm" => "html",
            "hevc" or "webm" or "mpeg" or "m4v" or "mpg" or "wmv" or "3gp" => "mp4",
            "opus" or "m4a" or "aac" or "ogg" => "mp3",
            "bz2" or "tar" or "7z" or "gz" => "zip",
            "markdown" => "md",
            _ => extension,
        };
        // Keys are exactly the names in FileTypeNames and the lookup is ordinal and
        // case-sensitive, so "JPG" or ".jpg" misses and gets the generic icon; callers must pass a
        // lowercase extension without the dot.
        if (FileTypes.TryGetValue(normalized, out var icon)) return icon;
        // "file" is in FileTypeNames, so this indexer cannot throw; removing that entry would turn
        // every unknown extension into a KeyNotFoundException.
        return FileTypes["file"];
    }

    /// <summary>
    /// Names are relative to Assets/icons/ and must match the asset file name exactly, including
    /// case.
    /// </summary>
    private static Bitmap Load(string name)
    {
        var uri = new Uri($"avares://PhoneCommander.Desktop/Assets/icons/{name}");
        return new Bitmap(AssetLoader.Open(uri)!);
    }

    private static Bitmap LoadFileType(string ext)
    {
        var uri = new Uri($"avares://PhoneCommander.Desktop/Assets/icons/filetypes/{ext}-file.png");
        return new Bitmap(AssetLoader.Open(uri)!);
    }
}
