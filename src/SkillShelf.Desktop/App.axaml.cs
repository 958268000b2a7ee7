/*
 * Starts the desktop app: once XAML is loaded, a classic desktop lifetime gets a main window bound
 * to a MainViewModel on the default paths.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SkillShelf.Core;

namespace SkillShelf.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window; a --discover argument sets OpenDiscoverOnStart.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(Paths.Default),
                OpenDiscoverOnStart = desktop.Args?.Contains("--discover") == true
            };
        base.OnFrameworkInitializationCompleted();
    }
}
