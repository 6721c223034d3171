namespace PhoneCommander.Desktop.Services;

public enum ImageOutputFormat
{
    Jpeg,
    Png
}

public enum VideoCodec
{
    H264,
    H265
}

/// <summary>HEIC conversion: where to and into what.</summary>
public sealed record HeicConvertOptions(string DestFolder, ImageOutputFormat Format);

/// <summary>MOV conversion: where to, the video bitrate (null = the original streams copied) and the codec.</summary>
public sealed record MovConvertOptions(string DestFolder, string? Bitrate, VideoCodec Codec);
