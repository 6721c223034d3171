using System.IO;
using System.Threading;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCommander.Core;
using PhoneCommander.Desktop.Services;
using Timer = System.Timers.Timer;

namespace PhoneCommander.Desktop.ViewModels
{
    /// <summary>
    /// A positional record compares by value, so two drives with the same Name and Path are equal.
    /// </summary>
    public sealed record LocalDrive(string Name, string Path);
}
