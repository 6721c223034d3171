namespace PhoneCommander.Core.Devices;

/// <summary>Scan progress snapshot.</summary>
public readonly record struct ScanProgress(int Folders, int Files, long TotalBytes);
