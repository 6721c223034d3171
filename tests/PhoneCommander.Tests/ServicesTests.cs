/*
 * Drives the HEIC and MOV conversions through MainWindowViewModel, round-trips AppSettings through
 * save and load, and switches the Loc language. It also checks that every key the desktop sources
 * use exists in both language files. Converted images are checked with Magick.NET. Videos are made
 * and measured by starting ffmpeg and ffprobe by name through Run, so both must be on the PATH.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using ImageMagick;
using PhoneCommander.Core.Devices;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.Services;
using PhoneCommander.Desktop.ViewModels;

namespace PhoneCommander.Tests;

public class ServicesTests
{
    /// <summary>
    /// sample.heic is read from the Data folder next to the test assembly.
    /// </summary>
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "Data", "sample.heic");

    /// <summary>
    /// The size comes from the file on disk, so the path must exist or FileInfo.Length throws
    /// FileNotFoundException.
    /// </summary>
    private static PaneEntry LocalFile(string path) => new() { Name = Path.GetFileName(path), Path = path, SizeBytes = new FileInfo(path).Length };

    private static string Run(string tool, params string[] args)
    {
        // Arguments go through ArgumentList one by one, so values with spaces need no quoting.
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard output is read to its end before WaitForExit, so a full pipe cannot stall the
        // tool while the test waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // On a non-zero exit code, the tool's error text becomes the failure message.
        Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
        return output;
    }

    /// <summary>
    /// With csv=p=0, ffprobe prints the bare duration, such as 5.000000. It is parsed with the
    /// invariant culture so that a dot is read as the decimal point in any locale.
    /// </summary>
    private static double Seconds(string video) =>
        double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", video),
            System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task Heic_converts_to_jpg_from_the_pc_and_to_png_from_the_phone()
    {
        using var phone = new TestPhone();
        File.Copy(Sample, Path.Combine(phone.Storage, "IMG_1.HEIC"));
        var dest = TestSetup.NewFolder();
        var vm = new MainWindowViewModel();
        // The device pane is read in the second conversion, so the view model is initialized
        // first.
        await vm.InitializeAsync();

        // The last argument is false for a local file and true for the entries in the device pane.
        Assert.Equal(Loc.Instance.F("st.convDone", 1),
            await vm.ConvertHeicAsync(new[] { LocalFile(Sample) }, new HeicConvertOptions(dest, ImageOutputFormat.Jpeg), false));
        Assert.Equal(Loc.Instance.F("st.convDone", 1),
            await vm.ConvertHeicAsync(vm.DevicePane.Entries, new HeicConvertOptions(dest, ImageOutputFormat.Png), true));

        // Each output keeps its source name with a new extension: sample.heic becomes sample.jpg
        // and IMG_1.HEIC becomes IMG_1.png.
        using var jpg = new MagickImage(Path.Combine(dest, "sample.jpg"));
        using var png = new MagickImage(Path.Combine(dest, "IMG_1.png"));
        Assert.Equal((MagickFormat.Jpeg, 64u, 48u), (jpg.Format, jpg.Width, jpg.Height));
        Assert.Equal((MagickFormat.Png, 64u, 48u), (png.Format, png.Width, png.Height));
        // A successful conversion puts its destination folder first in the recent paths.
        Assert.Equal(dest, vm.Settings.RecentConvertPaths[0]);
    }

    [Fact]
    public async Task Conversions_refuse_a_missing_folder_a_wrong_selection_and_report_failures()
    {
        var vm = new MainWindowViewModel();
        var folder = TestSetup.NewFolder();
        var notHeic = LocalFile(TestSetup.Write(folder, "a.jpg", "x"));

        // A destination folder that does not exist is refused before any conversion, and the
        // message is returned.
        Assert.Equal(Loc.Instance["conv.badDest"],
            await vm.ConvertHeicAsync(new[] { LocalFile(Sample) }, new HeicConvertOptions(Path.Combine(folder, "no"), ImageOutputFormat.Jpeg), false));
        // A selection with no matching files returns null and puts its message in ConvertStatus
        // instead.
        Assert.Null(await vm.ConvertHeicAsync(new[] { notHeic }, new HeicConvertOptions(folder, ImageOutputFormat.Jpeg), false));
        Assert.Equal(Loc.Instance["st.convSel"], vm.ConvertStatus);
        Assert.Null(await vm.ConvertMovAsync(new[] { notHeic }, new MovConvertOptions(folder, null, VideoCodec.H264), false));
        Assert.Equal(Loc.Instance["st.movSel"], vm.ConvertStatus);

        // The file has a .mov name but holds text, so ffmpeg fails on it.
        var broken = LocalFile(TestSetup.Write(folder, "broken.mov", "not a video"));
        var error = await vm.ConvertMovAsync(new[] { broken }, new MovConvertOptions(folder, null, VideoCodec.H264), false);
        // Formatting with an empty argument and trimming leaves only the fixed start of the
        // message, so the tool's own error detail can vary.
        Assert.StartsWith(Loc.Instance.F("st.movErr", "").TrimEnd(), error);
        Assert.False(File.Exists(Path.Combine(folder, "broken.mp4")));
    }

    [Fact]
    public async Task Mov_is_cut_to_five_seconds_until_pro_and_reencoded_in_full_with_a_bitrate()
    {
        var folder = TestSetup.NewFolder();
        var mov = Path.Combine(folder, "clip.MOV");
        // A 7-second clip at 10 frames a second with -g 10 and no B-frames has a keyframe every
        // second, so the 5-second point falls on one.
        Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=7:size=160x120:rate=10",
            "-c:v", "libx264", "-g", "10", "-bf", "0", "-pix_fmt", "yuv420p", mov);
        var dest = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
        var vm = new MainWindowViewModel();

        Assert.Equal(Loc.Instance.F("st.movDone", 1),
            await vm.ConvertMovAsync(new[] { LocalFile(mov) }, new MovConvertOptions(dest, null, VideoCodec.H264), false));
        // A duration of 5 s within 0.3 s shows the clip was cut while IsPro is false.
        Assert.Equal(5, Seconds(Path.Combine(dest, "clip.mp4")), 0.3);

        vm.IsPro = true;
        // The same output name is written again; with IsPro set it keeps all 7 s and is encoded as
        // H.265, which ffprobe reports as hevc.
        await vm.ConvertMovAsync(new[] { LocalFile(mov) }, new MovConvertOptions(dest, "500k", VideoCodec.H265), false);
        Assert.Equal(7, Seconds(Path.Combine(dest, "clip.mp4")), 0.3);
        Assert.Contains("hevc", Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", Path.Combine(dest, "clip.mp4")));
    }

    [Fact]
    public void Settings_keep_companions_and_recent_folders_across_save_and_load()
    {
        var settings = new AppSettings { Language = "hu" };
        // Both calls use the same id, so the second call replaces the host, port and token, and a
        // single companion remains.
        settings.UpsertCompanion("id1", "Phone", "10.0.0.5", 47633, "t1");
        settings.UpsertCompanion("id1", "Phone", "10.0.0.6", 47634, "t2");
        for (int i = 0; i < 10; i++) settings.PushRecentPath("/p" + i);
        // Pushing /p5 again moves it to the front. The list keeps 8 paths: /p5, then /p9 down to
        // /p6, then /p4 down to /p2, so /p1 and /p0 drop off.
        settings.PushRecentPath("/p5");
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal("hu", loaded.Language);
        var companion = Assert.Single(loaded.Companions);
        Assert.Equal(("10.0.0.6", 47634, "t2"), (companion.Host, companion.Port, companion.Token));
        Assert.Equal(new[] { "/p5", "/p9", "/p8", "/p7", "/p6", "/p4", "/p3", "/p2" }, loaded.RecentConvertPaths);

        // A corrupt settings file loads as defaults, with Language null, instead of throwing. The
        // file is then removed so later tests start without it.
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        Assert.Null(AppSettings.Load().Language);
        File.Delete(AppSettings.FilePath);
    }

    [AvaloniaFact]
    public void Languages_switch_fall_back_to_english_and_fill_arguments()
    {
        int changes = 0;
        Action onChange = () => changes++;
        // Loc.Instance is shared by every test, so the handler is removed and English is restored
        // in finally.
        Loc.Instance.LanguageChanged += onChange;
        try
        {
            Loc.Instance.SetLanguage("hu");
            Assert.Equal("Mégse", Loc.Instance["btn.cancel"]);
            Assert.Equal("Törlés 2/5: a.jpg", Loc.Instance.F("st.delProg", 2, 5, "a.jpg"));
            // An unknown language still raises LanguageChanged, which makes 2 changes in all, and
            // falls back to the English text.
            Loc.Instance.SetLanguage("xx");
            Assert.Equal("Cancel", Loc.Instance["btn.cancel"]);
            // A key that is missing from the file comes back as the key itself.
            Assert.Equal("no.such.key", Loc.Instance["no.such.key"]);
            Assert.Equal(2, changes);
        }
        finally
        {
            Loc.Instance.LanguageChanged -= onChange;
            Loc.Instance.SetLanguage("en");
        }
    }

    [Fact]
    public void Every_key_the_code_uses_is_in_both_language_files()
    {
        // Climbs from the test output folder to the folder holding PhoneCommander.sln, so that the
        // source files and language files are read directly.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PhoneCommander.sln"))) root = Path.GetDirectoryName(root)!;
        var desktop = Path.Combine(root, "src", "PhoneCommander.Desktop");
        // The regex takes keys from Loc.Instance["key"], .F("key" and [a.b], Source patterns.
        // Matches ending in a dot are not whole keys, so the kind keys are built from every
        // DeviceItemKind name instead.
        var keys = new[] { "Localization", "Services", "ViewModels", "Views" }
            .SelectMany(folder => Directory.EnumerateFiles(Path.Combine(desktop, folder)))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?:Loc\.Instance\[|\.F\()""([\w.]+)""|\[([\w]+\.[\w.]+)\], Source")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value))
            .Where(k => !k.EndsWith('.'))
            .Concat(Enum.GetNames<DeviceItemKind>().Select(k => "kind." + k))
            .ToHashSet();
        // Checks that the regex finds a known key, so that an empty key set cannot pass the loop
        // below without checking anything.
        Assert.Contains("comp.pairErr", keys);

        foreach (var language in new[] { "en", "hu" })
        {
            // Each language file is read as a flat JSON object of string keys and string values,
            // and any missing keys appear in the failure.
            var file = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(desktop, "Languages", language + ".json")))!;
            Assert.Empty(keys.Where(k => !file.ContainsKey(k)));
        }
    }
}
