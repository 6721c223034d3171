namespace PhoneCommander.Desktop.Views;

/// <summary>
/// The result of the connection-mode dialog: USB, Wi-Fi, or manual-entry Wi-Fi.
/// </summary>
/// <param name="UseUsb">True for the USB mode; false for Wi-Fi (scan or manual).</param>
/// <param name="Host">The phone's Wi-Fi address (manual entry only).</param>
/// <param name="Port">The companion port (manual entry only).</param>
/// <param name="Token">The pairing token.</param>
/// <param name="Name">The Windows computer's name, shown to the phone.</param>
public sealed record CompanionChoice(
    bool UseUsb, string Host, int Port, string Token, string Name)
{
    /// <summary>The USB choice — no network details needed.</summary>
    public static CompanionChoice Usb { get; } =
        new(UseUsb: true, string.Empty, 0, string.Empty, string.Empty);
}
