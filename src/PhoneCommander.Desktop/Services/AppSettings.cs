using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PhoneCommander.Desktop.Services;

/// <summary>A companion paired with this PC: the token is its key, Host and Port follow it when it moves.</summary>
public sealed class CompanionPairingRecord
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Host { get; set; }
    public int Port { get; set; }
    public required string Token { get; init; }
}

/// <summary>The user's settings, as JSON in the application-data folder.</summary>
public sealed class AppSettings
{
    private const int MaxRecentPaths = 8;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The chosen language code; null until the first-run pick.</summary>
    public string? Language { get; set; }
    public List<CompanionPairingRecord> Companions { get; set; } = new();
    /// <summary>Conversion destinations, newest first.</summary>
    public List<string> RecentConvertPaths { get; set; } = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhoneCommander", "settings.json");

    /// <summary>The saved settings, or defaults when the file is missing or unreadable.</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Puts a folder first in the recent list, without repeats and within the cap.</summary>
    public void PushRecentPath(string path)
    {
        RecentConvertPaths.RemoveAll(p => string.Equals(p, path, StringComparison.Ordinal));
        RecentConvertPaths.Insert(0, path);
        if (RecentConvertPaths.Count > MaxRecentPaths)
            RecentConvertPaths.RemoveRange(MaxRecentPaths, RecentConvertPaths.Count - MaxRecentPaths);
    }

    /// <summary>Saves a pairing, replacing the record with the same id.</summary>
    public void UpsertCompanion(string id, string name, string host, int port, string token)
    {
        Companions.RemoveAll(c => c.Id == id);
        Companions.Add(new CompanionPairingRecord { Id = id, Name = name, Host = host, Port = port, Token = token });
    }
}
