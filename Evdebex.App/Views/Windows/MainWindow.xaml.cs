/*
 * The main window under the shell view model. It tells the shell whether the window can be seen,
 * which is false while it is hidden to the tray or minimised, so only a visible page is active. It
 * also gives the title bar the theme's dark or light look once there is a handle, and again on
 * every theme change.
 */
using System.Windows;
using Evdebex.App.Services;
using Evdebex.App.ViewModels;

namespace Evdebex.App.Views.Windows;

/// <summary>Ana pencere: gezinme listeleri ve açık sayfa.</summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        SourceInitialized += (_, _) => Shell.WindowEffects.Apply(this, ThemeService.IsDark);
        ThemeService.ThemeChanged += (_, _) => Shell.WindowEffects.Apply(this, ThemeService.IsDark);
        IsVisibleChanged += (_, _) => UpdateVisible();
        StateChanged += (_, _) => UpdateVisible();
    }

    private void UpdateVisible() => _shell.SetWindowVisible(IsVisible && WindowState != WindowState.Minimized);
}
