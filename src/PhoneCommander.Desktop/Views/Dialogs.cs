/*
 * Builds small modal Avalonia windows in code and returns what the user chose. Most dialogs follow
 * one pattern: build a StackPanel layout, attach button handlers that settle a
 * TaskCompletionSource and close the window, attach a Closed handler that settles it with a
 * fallback, then await ShowDialog on the owner and return the task's value. TrySetResult keeps
 * only the first value, so a button's answer wins over the later fallback. The progress dialog
 * works differently: it starts the work from the Opened event and keeps the outcome in a local.
 * The two conversion dialogs share MakeDialog, BuildFileList and BuildFolderRow, whose inline
 * browser is filled by a Rebuild function that lists drives or subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PhoneCommander.Desktop.ViewModels;
using PhoneCommander.Desktop.Services;
using PhoneCommander.Desktop.Localization;

namespace PhoneCommander.Desktop.Views;

/// <summary>
/// Small modal dialogs used on demand (language choice, confirmation, text prompt,
/// progress with cancel, and a one-line message).  All are ShowDialog-based so they
/// are genuinely modal and block the calling command until dismissed.
/// </summary>
internal static class Dialogs
{

    /// <summary>
    /// Shows one button for each available language and returns the code of the button clicked. If
    /// the window is closed without a click, the Closed handler returns the first language's code.
    /// When the list is empty, that fallback is "en", and the window holds only the message, so
    /// closing it is the only way out.
    /// </summary>
    public static async Task<string> PickLanguageAsync(Window owner)
    {
        var tcs = new TaskCompletionSource<string>();
        var languages = Loc.Instance.AvailableLanguages;
        string defaultCode = languages.Count > 0 ? languages[0].Code : "en";

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12
        };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["lang.pick.message"], TextWrapping = TextWrapping.Wrap });

        var dialog = new Window
        {
            Title = Loc.Instance["lang.pick.title"],
            Content = panel,
            Width = 320,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon
        };

        foreach (var lang in languages)
        {
            // Copied into a local on each pass so that each click handler returns its own
            // language's code.
            var code = lang.Code;
            var btn = new Button
            {
                Content = lang.Name,
                MinWidth = 120,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            btn.Click += (_, _) =>
            {
                tcs.TrySetResult(code);
                dialog.Close();
            };
            panel.Children.Add(btn);
        }

        // X button / Escape: fall back to the first available language.
        dialog.Closed += (_, _) => tcs.TrySetResult(defaultCode);

        // ShowDialog ends when the window closes, and every way of closing settles tcs through a
        // button or the Closed handler, so awaiting tcs afterwards returns that value.
        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>Yes/No question; false when cancelled / closed.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();

        var yes = new Button { Content = Loc.Instance["btn.yes"], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Cancel, not Yes, is the default button, so Enter answers false; only a click on Yes
        // produces true.
        var no = new Button { Content = Loc.Instance["btn.cancel"], MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.Children.Add(yes);
        buttonRow.Children.Add(no);

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16
        };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(buttonRow);

        var dialog = new Window
        {
            Title = title,
            Content = panel,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        dialog.Icon = owner.Icon;

        yes.Click += (_, _) =>
        {
            tcs.TrySetResult(true);
            dialog.Close();
        };
        no.Click += (_, _) =>
        {
            tcs.TrySetResult(false);
            dialog.Close();
        };
        // Closing from the title bar gives false. After a button click the result is already set,
        // and this call changes nothing.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);

        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>
    /// Single-line text prompt.  Returns the entered text (trimmed) or null when
    /// cancelled.  Enter accepts.
    /// </summary>
    public static async Task<string?> PromptAsync(Window owner, string title, string message, string initial = "")
    {
        var tcs = new TaskCompletionSource<string?>();

        var input = new TextBox { Text = initial };

        var ok = new Button { Content = Loc.Instance["btn.ok"], MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // IsCancel makes Escape click this button, so Escape returns null just like the Cancel
        // click and the title-bar close.
        var cancel = new Button { Content = Loc.Instance["btn.cancel"], MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.Children.Add(ok);
        buttonRow.Children.Add(cancel);

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12
        };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(input);
        panel.Children.Add(buttonRow);

        var dialog = new Window
        {
            Title = title,
            Content = panel,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon
        };

        ok.Click += (_, _) =>
        {
            // Input that is empty or only whitespace becomes null and so reads the same as a
            // cancel; for example, "  photos " gives "photos".
            string? text = input.Text?.Trim();
            tcs.TrySetResult(string.IsNullOrEmpty(text) ? null : text);
            dialog.Close();
        };
        cancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            dialog.Close();
        };
        dialog.Closed += (_, _) => tcs.TrySetResult(null);

        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>
    /// Runs <paramref name="work"/> with a progress bar + Cancel button.  The work
    /// receives a progress sink (percent + message) and a cancellation token; it
    /// returns an optional single outcome message, e.g. "Imported 5, 2 failed".
    /// </summary>
    public static async Task<string?> RunWithProgressAsync(
        Window owner,
        string title,
        Func<IProgress<ProgressInfo>, CancellationToken, Task<string?>> work)
    {
        // Disposed when this method returns, which follows the window closing rather than the work
        // finishing.
        using var cts = new CancellationTokenSource();

        var status = new TextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap, MinHeight = 34 };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18 };
        var cancel = new Button
        {
            Content = Loc.Instance["btn.cancel"],
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12
        };
        panel.Children.Add(status);
        panel.Children.Add(bar);
        panel.Children.Add(cancel);

        var dialog = MakeDialog(owner, title, panel);

        // Updates the status text and the bar from each progress report.
        var progress = new Progress<ProgressInfo>(p =>
        {
            status.Text = p.Text;
            bar.Value = p.Percent;
        });

        cancel.Click += (_, _) =>
        {
            // The work sees cancellation only through the token. The window stays open until the
            // work returns or throws and the finally block closes it; disabling the button makes
            // further clicks do nothing.
            cts.Cancel();
            cancel.IsEnabled = false;
        };

        // X button mid-run also cancels; the IO completes on its own schedule.
        dialog.Closing += (_, _) => cts.Cancel();

        // Set only by the Opened handler. If the title-bar close ends the dialog before the work
        // returns, ShowDialog finishes, the method returns null and the work may still be running.
        string? result = null;

        // Kick the work off only once the window is actually shown.
        dialog.Opened += async (_, _) =>
        {
            try
            {
                // Any exception becomes its message and is returned as the outcome text. This
                // includes an OperationCanceledException raised after Cancel, so failures and
                // normal results both reach the caller as strings.
                result = await work(progress, cts.Token);
            }
            catch (Exception ex)
            {
                // An exception would otherwise escape through async void.
                result = ex.Message;
            }
            finally
            {
                // Closing here lets ShowDialog finish and the method return result. This Close
                // also raises Closing, so the token is cancelled after the work has already ended.
                dialog.Close();
            }
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>A single OK button informational message.</summary>
    public static async Task MessageAsync(Window owner, string title, string message)
    {
        // No value comes back, so no TaskCompletionSource is needed; the method only awaits
        // ShowDialog. The dialog ends on OK, on Enter (OK is the default button) or on the
        // title-bar close.
        var ok = new Button { Content = Loc.Instance["btn.ok"], MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.Children.Add(ok);

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16
        };
        // A 400-pixel cap fits inside MakeDialog's 460-pixel width minus the 18-pixel margin on
        // each side, which leaves 424.
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
        panel.Children.Add(buttonRow);

        var dialog = MakeDialog(owner, title, panel);
        ok.Click += (_, _) => dialog.Close();

        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Conversion options for the selected HEIC files.  JPG is the default format;
    /// PNG is allowed.  Returns null when cancelled.
    /// </summary>
    public static async Task<HeicConvertOptions?> HeicOptionsAsync(
        Window owner,
        IReadOnlyList<string> fileNames,
        string defaultFolder,
        IReadOnlyList<string> recentFolders)
    {
        var tcs = new TaskCompletionSource<HeicConvertOptions?>();

        var (folderControl, folderBox) = BuildFolderRow(defaultFolder, recentFolders);

        // Index 0 (JPG) is preselected. At OK only index 1 maps to Png, so any other index,
        // including no selection, gives Jpeg.
        var format = new ComboBox
        {
            ItemsSource = new[] { "JPG", "PNG" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var ok = new Button { Content = Loc.Instance["btn.ok"], MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.Instance["btn.cancel"], MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.Children.Add(ok);
        buttonRow.Children.Add(cancel);

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8
        };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.files"], FontWeight = FontWeight.SemiBold });
        panel.Children.Add(BuildFileList(fileNames));
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.dest"] });
        panel.Children.Add(folderControl);
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.format"] });
        panel.Children.Add(format);
        panel.Children.Add(buttonRow);

        var dialog = MakeDialog(owner, Loc.Instance["conv.heic.title"], panel);

        ok.Click += (_, _) =>
        {
            string? folder = folderBox.Text?.Trim();
            // An empty or whitespace folder makes OK return without setting a result or closing,
            // so the dialog stays open until a path is entered or it is cancelled.
            if (string.IsNullOrEmpty(folder)) return;
            var fmt = format.SelectedIndex == 1 ? ImageOutputFormat.Png : ImageOutputFormat.Jpeg;
            tcs.TrySetResult(new HeicConvertOptions(folder, fmt));
            dialog.Close();
        };
        cancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            dialog.Close();
        };
        // The title-bar close yields null like Cancel. After OK has set the options, this call
        // changes nothing.
        dialog.Closed += (_, _) => tcs.TrySetResult(null);

        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }

    /// <summary>
    /// Conversion options for the selected MOV files: output folder, bitrate, and
    /// codec (H.264 / H.265).  Returns null when cancelled.
    /// </summary>
    public static async Task<MovConvertOptions?> MovOptionsAsync(
        Window owner,
        IReadOnlyList<string> fileNames,
        string defaultFolder,
        IReadOnlyList<string> recentFolders,
        bool isPro)
    {
        var tcs = new TaskCompletionSource<MovConvertOptions?>();

        var (folderControl, folderBox) = BuildFolderRow(defaultFolder, recentFolders);

        var bitrate = new ComboBox
        {
            ItemsSource = new[]
            {
                Loc.Instance["conv.br.original"],
                Loc.Instance["conv.br.high"],
                Loc.Instance["conv.br.medium"],
                Loc.Instance["conv.br.low"]
            },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Starts disabled because the bitrate starts at index 0 (original).
        var codec = new ComboBox
        {
            ItemsSource = new[] { "H.264", "H.265 (HEVC)" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false
        };

        // The codec can be chosen only while a bitrate other than the first (original) entry is
        // selected.
        bitrate.SelectionChanged += (_, _) => codec.IsEnabled = bitrate.SelectedIndex != 0;

        var ok = new Button { Content = Loc.Instance["btn.ok"], MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.Instance["btn.cancel"], MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.Children.Add(ok);
        buttonRow.Children.Add(cancel);

        var panel = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8
        };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.files"], FontWeight = FontWeight.SemiBold });
        panel.Children.Add(BuildFileList(fileNames));
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.dest"] });
        panel.Children.Add(folderControl);
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.bitrate"] });
        panel.Children.Add(bitrate);
        panel.Children.Add(new TextBlock { Text = Loc.Instance["conv.codec"] });
        panel.Children.Add(codec);
        // isPro only decides whether this warning line is shown; the options built at OK do not
        // read it.
        if (!isPro)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Loc.Instance["conv.freeLimit"],
                Foreground = Brushes.OrangeRed,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
        }
        panel.Children.Add(buttonRow);

        var dialog = MakeDialog(owner, Loc.Instance["conv.mov.title"], panel);

        ok.Click += (_, _) =>
        {
            string? folder = folderBox.Text?.Trim();
            if (string.IsNullOrEmpty(folder)) return;
            // Maps the bitrate list position to a rate string. For example, index 2 (medium) gives
            // "10M", while index 0 (original) or no selection gives null.
            string? br = bitrate.SelectedIndex switch
            {
                1 => "20M",
                2 => "10M",
                3 => "5M",
                _ => null
            };
            // Only index 1 gives H265; any other index gives H264.
            var videoCodec = codec.SelectedIndex == 1 ? VideoCodec.H265 : VideoCodec.H264;
            tcs.TrySetResult(new MovConvertOptions(folder, br, videoCodec));
            dialog.Close();
        };
        cancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            dialog.Close();
        };
        dialog.Closed += (_, _) => tcs.TrySetResult(null);

        await dialog.ShowDialog(owner);
        return await tcs.Task;
    }

    // ----- shared layout helpers -----

    private static Window MakeDialog(Window owner, string title, Control content)
    {
        // The common frame for the progress, message and conversion dialogs. It has a fixed
        // 460-pixel width, a height taken from the content, no resizing, a position centred on the
        // owner and the owner's icon. The caller shows it.
        var w = new Window
        {
            Title = title,
            Content = content,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        w.Icon = owner.Icon;
        return w;
    }

    /// <summary>
    /// Joins the names one per line without wrapping. Long names scroll sideways, and once the list
    /// is taller than 110 pixels it scrolls vertically.
    /// </summary>
    private static Control BuildFileList(IReadOnlyList<string> fileNames)
    {
        // Selected files shown as a bordered, scrollable list (long photo sets
        // would otherwise stretch the dialog vertically).
        return new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            Child = new ScrollViewer
            {
                MaxHeight = 110,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = string.Join("\n", fileNames),
                    TextWrapping = TextWrapping.NoWrap
                }
            }
        };
    }

    /// <summary>
    /// Editable folder path with a "▾" button that reveals an inline folder browser
    /// underneath.  Also returns the box so callers can read the chosen path.
    /// </summary>
    private static (Control Control, TextBox Box) BuildFolderRow(string defaultFolder, IReadOnlyList<string> recentFolders)
    {
        // The dialogs read their folder back from this box on OK. Typing and the inline browser
        // both write into it.
        var box = new TextBox { Text = defaultFolder };
        var (browser, rebuild) = BuildFolderBrowser(box, recentFolders);
        // The browser starts hidden and stays empty until it is first opened, because Rebuild is
        // called only from the toggle and from browser actions.
        browser.IsVisible = false;

        var drop = new Button { Content = "▾", Width = 34, HorizontalContentAlignment = HorizontalAlignment.Center };
        drop.Click += (_, _) =>
        {
            browser.IsVisible = !browser.IsVisible;
            drop.Content = browser.IsVisible ? "▴" : "▾";
            if (browser.IsVisible)
            {
                // Each opening rebuilds from the box's current text. An existing typed path is
                // listed directly; a blank or missing path makes Rebuild show the drive list
                // instead.
                rebuild(box.Text ?? string.Empty);
            }
        };

        // "*,Auto" lets the button keep its natural width and gives the box the rest of the row.
        var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(box, 0);
        Grid.SetColumn(drop, 1);
        inputRow.Children.Add(box);
        inputRow.Children.Add(drop);

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(inputRow);
        panel.Children.Add(browser);
        return (panel, box);
    }

    /// <summary>
    /// Inline folder browser: drive list + ".." entry + a ListBox of subfolders.
    /// Returns the control and a rebuild action (drops into the target folder).
    /// </summary>
    private static (Control Control, Action<string> Rebuild) BuildFolderBrowser(TextBox box, IReadOnlyList<string> recentFolders)
    {
        // The template's true argument allows row controls to be recycled between items. Each row
        // shows the shared folder icon and the node's Name.
        var list = new ListBox
        {
            MaxHeight = 220,
            SelectionMode = SelectionMode.Single,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FolderNode>((node, _) =>
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(2, 1) };
                row.Children.Add(new Image
                {
                    Width = 16,
                    Height = 16,
                    Source = AppIcons.Folder,
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center });
                return row;
            }, true)
        };

        // Selecting a folder puts its path into the box; double-tapping drops into it.
        list.SelectionChanged += (_, _) =>
        {
            // The ".." entry is skipped, so selecting it does not overwrite the box with the
            // parent path; any other entry copies its full path into the box.
            if (list.SelectedItem is FolderNode node && !node.IsUp && node.Path is { } p) box.Text = p;
        };
        list.DoubleTapped += (_, _) =>
        {
            // A double-tap navigates into any entry, including "..". A null Path, which is ".." at
            // a root, makes Rebuild show the drive list.
            if (list.SelectedItem is FolderNode node) Rebuild(node.Path);
        };

        // A local function, so the handlers above can call it before its declaration. It replaces
        // the list's items with either the ready drives or the ".." entry plus the folder's
        // subfolders.
        void Rebuild(string? dir)
        {
            // A blank or missing path becomes null, which lists the drives and leaves the box text
            // as it was. A valid path is written back into the box.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) dir = null;
            if (dir is not null) box.Text = dir;

            var items = new List<FolderNode>();
            if (dir is null)
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (d.IsReady)
                    {
                        items.Add(new FolderNode(d.Name, d.RootDirectory.FullName, IsUp: false));
                    }
                }
            }
            else
            {
                // Trimming the separator first makes "C:\Photos\" give the parent "C:\" instead of
                // "C:\Photos". A root such as "C:\" keeps its separator and has no parent, so ".."
                // gets a null path.
                DirectoryInfo? parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(dir));
                items.Add(new FolderNode("..", parent?.FullName, IsUp: true));

                // GetDirectories builds its whole array before any item is added. If it fails, the
                // list holds only the ".." entry.
                try
                {
                    // Subfolders are ordered by full path, ignoring case.
                    foreach (var sub in Directory.GetDirectories(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        string name = Path.GetFileName(sub);
                        // Uses the full path as the label when GetFileName returns nothing.
                        items.Add(new FolderNode(string.IsNullOrEmpty(name) ? sub : name, sub, IsUp: false));
                    }
                }
                catch { /* access denied etc. — leave what we have */ }
            }

            // A new list is assigned on every call, so the displayed items are replaced as a
            // whole.
            list.ItemsSource = items;
        }

        // Drive quick-select buttons above the folder list.
        var buttons = new StackPanel { Spacing = 6 };

        // These buttons are built once, from the drives ready at this moment, while the drive list
        // inside Rebuild queries the drives again on each call.
        var driveRow = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var d in DriveInfo.GetDrives())
        {
            if (!d.IsReady) continue;
            string root = d.RootDirectory.FullName;
            // The label drops a trailing backslash, so "C:\" shows as "C:".
            var btn = new Button
            {
                Content = d.Name.TrimEnd('\\'),
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(8, 2)
            };
            // root is a per-drive local, so each button opens its own drive.
            btn.Click += (_, _) => Rebuild(root);
            driveRow.Children.Add(btn);
        }
        buttons.Children.Add(driveRow);

        buttons.Children.Add(list);

        var container = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6),
            Child = buttons
        };
        // Rebuild is returned with the control so BuildFolderRow can fill the list whenever the
        // browser is opened.
        return (container, Rebuild);
    }

    /// <summary>
    /// IsUp marks the ".." entry so that selection ignores it. Path is null only for ".." when the
    /// current folder has no parent.
    /// </summary>
    private sealed record FolderNode(string Name, string? Path, bool IsUp);
}
