using System;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PhoneCommander.Core.Devices;
using PhoneCommander.Core.Text;

namespace PhoneCommander.Desktop.ViewModels;

/// <summary>One row of a pane: a PC file or folder, the ".." row, or a phone file (with its <see cref="Item"/>).</summary>
public sealed class PaneEntry
{
    private static readonly Geometry UpArrow = Geometry.Parse("M8,2 L14,9 L10,9 L10,14 L6,14 L6,9 L2,9 Z");
    private Bitmap? _thumbnail;
    private bool _thumbnailTried;

    public required string Name { get; init; }
    public required string Path { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsParent { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public DeviceItemKind Kind { get; init; } = DeviceItemKind.Other;
    /// <summary>The phone item behind a phone row; null on the PC side.</summary>
    public DeviceItem? Item { get; init; }

    public static PaneEntry FromDevice(DeviceItem item) => new()
    {
        Name = item.Name, Path = item.Path, IsDirectory = item.IsDirectory, SizeBytes = item.SizeBytes,
        Modified = item.Modified, Kind = item.Kind, Item = item
    };

    /// <summary>Upper case, no dot: "HEIC"; empty for folders.</summary>
    public string Extension => IsDirectory ? string.Empty : System.IO.Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
    public string TypeText => Extension;
    public string SizeText => IsDirectory ? string.Empty : SizeFormatter.ToHuman(SizeBytes);
    public string ModifiedText => Modified?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? string.Empty;
    public Bitmap? IconImage => IsParent ? null : IsDirectory ? AppIcons.Folder : AppIcons.ForExtension(Extension.ToLowerInvariant());
    /// <summary>The glyph drawn under the icon: an up arrow on the ".." row.</summary>
    public Geometry? IconGeometry => IsParent ? UpArrow : null;
    public IBrush? IconBrush => IsParent ? Brushes.SteelBlue : null;

    /// <summary>A small picture of a PC photo that can be decoded; null otherwise.</summary>
    public Bitmap? Thumbnail
    {
        get
        {
            if (_thumbnailTried) return _thumbnail;
            _thumbnailTried = true;
            if (Item != null || IsDirectory || Kind != DeviceItemKind.Photo) return null;
            try
            {
                using var stream = File.OpenRead(Path);
                _thumbnail = Bitmap.DecodeToWidth(stream, 48);
            }
            catch { /* not decodable here (e.g. HEIC): the icon stays */ }
            return _thumbnail;
        }
    }
}
