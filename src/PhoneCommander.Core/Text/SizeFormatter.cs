/*
 * Formats a byte count in 1024-based units with at most one decimal. The value is divided until it
 * is under 1024 or the unit is PB; for example, 1536 gives 1.5, so "1.5 KB".
 */
using System.Globalization;

namespace PhoneCommander.Core.Text;

/// <summary>Byte counts for people: "0 B", "1.5 KB", "3.2 MB".</summary>
public static class SizeFormatter
{
    private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB" };

    public static string ToHuman(long bytes)
    {
        if (Math.Abs(bytes) < 1024) return $"{bytes} B";
        double value = bytes;
        // The unit starts at -1 because past the early return the loop runs at least once,
        // bringing it to 0 (KB).
        int unit = -1;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
    }
}
