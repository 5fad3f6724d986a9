using System;
using System.Windows;
using FidoKeyManager.Components;
using FidoKeyManager.ViewModels;

namespace FidoKeyManager;

public partial class App : Application
{
    private SystemThemeWatcher? _themeWatcher;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The culture is set before any window or view model reads a resource.
        MainViewModel.ApplyCulture();
        ApplyTheme();
        _themeWatcher = new SystemThemeWatcher();
        _themeWatcher.ThemeChanged += ApplyTheme;
        _themeWatcher.Start();

        MainWindow = new MainWindow { DataContext = new MainViewModel() };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _themeWatcher?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The theme dictionary is always the first merged dictionary, where
    /// FingerprintResultToBrushConverter looks for its brushes.
    /// </summary>
    private void ApplyTheme()
    {
        var name = SystemTheme.IsLightTheme() ? "Light" : "Dark";
        var theme = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{name}.xaml") };
        var dictionaries = Resources.MergedDictionaries;
        if (dictionaries.Count > 0)
            dictionaries[0] = theme;
        else
            dictionaries.Add(theme);
    }
}
