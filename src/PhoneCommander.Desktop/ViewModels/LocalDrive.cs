/*
 * Immutable record pairing a name with a path, compared by value.
 */
namespace PhoneCommander.Desktop.ViewModels
{
    public sealed record LocalDrive(string Name, string Path);
}
