/*
 * Starts the application: it loads the XAML and, for a desktop lifetime, builds the main view
 * model. FirstRun is derived from whether the saved settings name a language, and that language is
 * applied to Loc before the main window is created. The view model then becomes the window's data
 * context.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PhoneCommander.Desktop.Localization;
using PhoneCommander.Desktop.ViewModels;
using PhoneCommander.Desktop.Views;

namespace PhoneCommander.Desktop;

public partial class App : Application
{
    /// <summary>True while the settings hold no language: the main window asks for one first.</summary>
    public static bool FirstRun { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel();
            FirstRun = string.IsNullOrEmpty(vm.Settings.Language);
            // When FirstRun is true, Loc stays on its English fallback.
            if (!FirstRun) Loc.Instance.SetLanguage(vm.Settings.Language!);
            desktop.MainWindow = new MainWindow { DataContext = vm };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
