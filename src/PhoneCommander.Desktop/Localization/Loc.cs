using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace PhoneCommander.Desktop.Localization;

/// <summary>One language the program offers.</summary>
public sealed record LanguageOption(string Code, string Name);

/// <summary>
/// The program's texts, one JSON file per language (Languages/*.json). A key missing in the
/// chosen language falls back to English, then to the key itself. XAML binds to
/// <c>Loc.Instance[key]</c> and follows a language switch.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    private const string Fallback = "en";
    private readonly Dictionary<string, string> _fallback = Read(Fallback);
    private Dictionary<string, string> _current;

    private Loc()
    {
        _current = _fallback;
    }

    public static Loc Instance { get; } = new();

    public IReadOnlyList<LanguageOption> AvailableLanguages { get; } = new[]
    {
        new LanguageOption("en", "English"),
        new LanguageOption("hu", "Magyar")
    };

    public string this[string key] =>
        _current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text) ? text : key;

    public event Action? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The text of <paramref name="key"/> with its {0}, {1}… filled in.</summary>
    public string F(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);

    public void SetLanguage(string code)
    {
        _current = code == Fallback ? _fallback : Read(code);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke();
    }

    private static Dictionary<string, string> Read(string code)
    {
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"PhoneCommander.Desktop.Languages.{code}.json");
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
