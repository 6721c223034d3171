/*
 * Builds two modal Avalonia dialogs for LAN sources and returns the user's choice to the caller.
 * CompanionAsync creates its controls first. Its local functions ScanAsync, PairWith and
 * PairAndCloseAsync then share captured state: the scanning flag, the status line, the buttons,
 * the settings and one TaskCompletionSource. A scan runs as the window opens. Connecting fetches
 * device info, reuses a stored token or pairs by PIN, probes the connection, sets the result and
 * closes. RemoteAccessAsync only shows a form whose inputs are disabled and offers nothing but
 * Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Devices.Lan;
using PhoneCommander.Desktop.Services;

namespace PhoneCommander.Desktop.Views;

/// <summary>Dialog pro správu LAN zdrojů: companion (PC/telefon) + Remote Access (budoucnost).</summary>
internal static class NetworkDialogs
{
    /// <summary>
    /// One list entry. Id is the key that matches a discovered device against the companions saved
    /// in settings.
    /// </summary>
    private sealed record Row(string Id, string Name, string Host, int Port, bool Online, bool Paired)
    {
        public string Address => $"{Host}:{Port}";
        /// <summary>
        /// Badges adds the paired label and a separator only when Paired, then always adds online
        /// or offline; for example Paired=true, Online=false gives "paired  ·  offline" in the
        /// current language.
        /// </summary>
        public string Badges => (Paired ? Loc.Instance["comp.paired"] : string.Empty)
                                + (Paired ? "  ·  " : string.Empty)
                                + (Online ? Loc.Instance["comp.online"] : Loc.Instance["comp.offline"]);
    }

    /// <summary>Vyhledání + uložené spárované companions; jinak IP adresa. Vrací výsledek (null = zavřeno), případně po PIN párování.</summary>
    public static async Task<CompanionChoice?> CompanionAsync(Window owner, AppSettings settings)
    {
        // Only the first TrySetResult takes effect. The Closed handler's null therefore cannot
        // overwrite a choice that was set just before dialog.Close().
        TaskCompletionSource<CompanionChoice?> result = new();
        // Prevents overlapping scans; ScanAsync resets it in its finally block, so a failed scan
        // does not block later ones.
        bool scanning = false;
        var rescan = new Button { Content = Loc.Instance["comp.rescan"] };
        var status = new TextBlock { Opacity = .8, FontSize = 12, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
        var list = new ListBox
        {
            MaxHeight = 220, MinHeight = 90, SelectionMode = SelectionMode.Single,
            ItemTemplate = new FuncDataTemplate<Row>((row, _) =>
            {
                var dock = new DockPanel { Margin = new Thickness(2, 2) };
                var meta = new TextBlock { Text = row.Badges, Opacity = .6, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
                // The right-docked badge text is added before the name stack because a DockPanel
                // gives its last child the remaining space.
                dock.Children.Add(Docked(meta, Dock.Right));
                dock.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = row.Name, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = row.Address, Opacity = .7, FontSize = 11 }
                    }
                });
                return dock;
            }, supportsRecycling: true),
        };
        var connect = new Button { Content = Loc.Instance["comp.connect"], FontWeight = FontWeight.SemiBold };
        var forget = new Button { Content = Loc.Instance["comp.forget"] };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                rescan,
                connect,
                forget
            }
        };
        var ipBox = new TextBox { PlaceholderText = "192.168.1.23", MinWidth = 170 };
        var connectIp = new Button { Content = Loc.Instance["comp.connectIp"] };
        var ipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new TextBlock { Text = Loc.Instance["comp.byIp"], VerticalAlignment = VerticalAlignment.Center },
                ipBox,
                connectIp
            }
        };
        var useUsb = new Button { Content = Loc.Instance["comp.useUsb"] };
        var cancel = new Button { Content = Loc.Instance["btn.close"], IsCancel = true };
        var buttons = new DockPanel { Children=
        {
            Docked(cancel, Dock.Right),
            new StackPanel { Orientation = Orientation.Horizontal, Children={ useUsb } }
        } };

        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = Loc.Instance["comp.intro"], TextWrapping = TextWrapping.Wrap, Opacity = .85 });
        panel.Children.Add(new TextBlock { Text = Loc.Instance["comp.found"], FontWeight = FontWeight.SemiBold });
        panel.Children.Add(list);
        panel.Children.Add(tools);
        panel.Children.Add(ipRow);
        panel.Children.Add(status);
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Title = Loc.Instance["comp.title"], Content = panel, Width = 520,
            SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon
        };

        // Starts a pairing session under this machine's name, asks for the PIN and confirms it. On
        // success it stores and saves the companion, then rescans so the row shows as paired. It
        // returns the new token, or null on failure or on an empty or cancelled PIN.
        async Task<string?> PairWith(string host, int port)
        {
            var session = await CompanionPairingClient.StartAsync(host, port, Environment.MachineName);
            // The status line is updated here, so callers can simply return when they get null.
            if (session == null) { status.Text = Loc.Instance.F("comp.pairErr", "start"); return null; }
            var code = await Dialogs.PromptAsync(dialog, Loc.Instance["comp.title"], Loc.Instance["comp.pinPrompt"], "");
            if (string.IsNullOrWhiteSpace(code)) return null;
            var confirm = await CompanionPairingClient.ConfirmAsync(host, port, session, code.Trim());
            if (confirm == null) { status.Text = Loc.Instance["comp.pinBad"]; return null; }
            settings.UpsertCompanion(confirm.Id, confirm.Name, host, port, confirm.Token);
            settings.Save();
            await ScanAsync();
            return confirm.Token;
        }

        // Both connect buttons are disabled for the whole attempt and re-enabled in finally,
        // whether the attempt fails, returns early or closes the dialog.
        async Task PairAndCloseAsync(string host, int port)
        {
            connect.IsEnabled = connectIp.IsEnabled = false;
            try
            {
                var info = await CompanionPairingClient.GetInfoAsync(host, port);
                if (info == null) { status.Text = Loc.Instance["comp.noInfo"]; return; }
                // The saved token is looked up by the Id that the device reports, not by host, so
                // a paired device that moved to a new address still reuses its token.
                var token = settings.Companions.FirstOrDefault(c => c.Id == info.Id)?.Token;
                if (token == null)
                {
                    token = await PairWith(host, port);
                    if (token == null) return;
                }
                // If the stored token does not connect, the device is paired once more and tried
                // again with the fresh token. A second failure leaves the dialog open with an
                // error, so the user can retry.
                using (var probe = new LanCompanionProvider(host, port, token))
                {
                    if (!await probe.ConnectAsync())
                    {
                        token = await PairWith(host, port);
                        if (token == null) return;
                        using var second = new LanCompanionProvider(host, port, token);
                        if (!await second.ConnectAsync()) { status.Text = Loc.Instance.F("comp.connErr", info.Name); return; }
                    }
                }
                // The probe providers are disposed by now; only host, port, token and name go back
                // to the caller.
                result.TrySetResult(new CompanionChoice(false, host, port, token, info.Name));
                dialog.Close();
            }
            finally
            {
                connect.IsEnabled = connectIp.IsEnabled = true;
            }
        }

        async Task ScanAsync()
        {
            // A repeated click or the Opened trigger during a running scan is ignored here; the
            // Rescan button is also disabled until the scan ends.
            if (scanning) return;
            scanning = true;
            rescan.IsEnabled = false;
            status.Text = Loc.Instance["comp.scanning"];
            try
            {
                var found = await CompanionDiscovery.DiscoverAsync();
                var rows = new List<Row>();
                foreach (var d in found)
                    rows.Add(new Row(d.Id, d.Name, d.Host, d.Port, Online: true, Paired: settings.Companions.Any(c => c.Id == d.Id)));
                foreach (var saved in settings.Companions)          // i neobjevení spárovaní
                    if (rows.All(r => r.Id != saved.Id))
                        rows.Add(new Row(saved.Id, saved.Name, saved.Host, saved.Port, Online: false, Paired: true));
                list.ItemsSource = rows;
                // An empty result shows the "none" message; otherwise the status line is cleared.
                status.Text = rows.Count == 0 ? Loc.Instance["comp.none"] : string.Empty;
            }
            catch (Exception ex) { status.Text = Loc.Instance.F("comp.connErr", ex.Message); }
            finally { scanning = false; rescan.IsEnabled = true; }
        }

        rescan.Click += async (_, _) => await ScanAsync();
        connect.Click += async (_, _) =>
        {
            // Connecting needs a selected row; without one, only a hint is shown.
            if (list.SelectedItem is not Row row) { status.Text = Loc.Instance["comp.selectFirst"]; return; }
            await PairAndCloseAsync(row.Host, row.Port);
        };
        connectIp.Click += async (_, _) =>
        {
            var text = ipBox.Text?.Trim();
            if (string.IsNullOrEmpty(text)) return;
            var host = text;
            // Used when the text has no port part.
            var port = 47633;
            var colon = text.LastIndexOf(':');
            if (colon > 0 && int.TryParse(text[(colon + 1)..], out var p)) { host = text[..colon]; port = p; }
            await PairAndCloseAsync(host, port);
        };
        forget.Click += async (_, _) =>
        {
            if (list.SelectedItem is not Row row) { status.Text = Loc.Instance["comp.selectFirst"]; return; }
            // Removes every saved entry with this Id, saves, and rescans; a forgotten device that
            // is still online reappears as discovered but unpaired.
            settings.Companions.RemoveAll(c => c.Id == row.Id); settings.Save(); await ScanAsync();
        };
        // The USB result is set before Close, so the null set on Closed is ignored.
        useUsb.Click += (_, _) => { result.TrySetResult(CompanionChoice.Usb); dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        // Runs for every way the window closes, including the title-bar close and Escape via
        // IsCancel. Any close without a prior choice therefore yields null.
        dialog.Closed += (_, _) => result.TrySetResult(null);

        // Scanning starts once the window is shown, so the user sees the scanning status instead
        // of a delay before the dialog appears.
        dialog.Opened += async (_, _) => await ScanAsync();
        await dialog.ShowDialog(owner);
        // ShowDialog finishes only after closing, and Closed has completed the task by then, so
        // this await returns at once.
        return await result.Task;
    }

    public static async Task RemoteAccessAsync(Window owner)
    {
        var close = new Button { Content = Loc.Instance["btn.close"], MinWidth = 90, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Two rows of label and box; the Auto column fits the labels and the star column gives the
        // boxes the rest of the width.
        var credentials = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4),
        };
        var relayLabel = new TextBlock { Text = Loc.Instance["remote.relay"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6) };
        // Both inputs are disabled, so the form is display only and nothing typed here is read.
        var relayBox = new TextBox { PlaceholderText = "relay.example", IsEnabled = false, Margin = new Thickness(0, 0, 0, 6) };
        var codeLabel = new TextBlock { Text = Loc.Instance["remote.code"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var codeBox = new TextBox { PlaceholderText = "••••••", IsEnabled = false };
        Grid.SetRow(relayLabel, 0); Grid.SetColumn(relayLabel, 0);
        Grid.SetRow(relayBox, 0); Grid.SetColumn(relayBox, 1);
        Grid.SetRow(codeLabel, 1); Grid.SetColumn(codeLabel, 0);
        Grid.SetRow(codeBox, 1); Grid.SetColumn(codeBox, 1);
        credentials.Children.Add(relayLabel);
        credentials.Children.Add(relayBox);
        credentials.Children.Add(codeLabel);
        credentials.Children.Add(codeBox);
        var badge = new Border
        {
            Child = new TextBlock { Text = Loc.Instance["remote.soon"], FontSize = 12, FontWeight = FontWeight.SemiBold },
            Padding = new Thickness(8, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromArgb(40, 230, 90, 40), 1), CornerRadius = new CornerRadius(4),
        };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(badge);
        panel.Children.Add(new TextBlock { Text = Loc.Instance["remote.desc"], TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(credentials);
        panel.Children.Add(close);

        var dialog = new Window { Title = Loc.Instance["remote.title"], Content = panel, Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = owner.Icon };
        close.Click += (_, _) => dialog.Close();
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Sets the attached Dock property and returns the same control, so it can be used inline
    /// inside collection initializers.
    /// </summary>
    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
}
