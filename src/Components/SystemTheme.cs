using Microsoft.Win32;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows;
using System.Windows.Threading;

namespace FidoKeyManager.Components;

/// <summary>
/// Static helper to query the Windows light/dark theme.
/// </summary>
public static class SystemTheme
{
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string RegistryValueName = "AppsUseLightTheme";

    /// <summary>
    /// Returns true if the system is using the light theme.
    /// </summary>
    /// <returns>True if light theme, false if dark theme.</returns>
    public static bool IsLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            if (key == null)
            {
                // Default to light theme if registry key is missing
                return true;
            }

            var value = key.GetValue(RegistryValueName);
            if (value is int i)
            {
                // Value: 1 = light theme, 0 = dark theme
                return i != 0;
            }
            // A numeric string is parsed the same way. A missing value or any other type falls
            // through to light.
            if (value is string s && int.TryParse(s, out var si))
            {
                return si != 0;
            }
        }
        catch
        {
            // Ignore errors and return default (light)
        }

        // Fallback: light theme
        return true;
    }
}

/// <summary>
/// Monitors theme changes via the registry and notifies subscribers.
/// </summary>
public class SystemThemeWatcher : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private Task? _watchTask;
    private RegistryKey? _key;

    /// <summary>
    /// Without an Application, this falls back to the dispatcher of the calling thread.
    /// </summary>
    private static Dispatcher AppDispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

    [Flags]
    private enum RegChangeNotifyFilter : int
    {
        REG_NOTIFY_CHANGE_NAME = 1,
        REG_NOTIFY_CHANGE_ATTRIBUTES = 2,
        REG_NOTIFY_CHANGE_LAST_SET = 4,
        REG_NOTIFY_CHANGE_SECURITY = 8
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        IntPtr hKey,
        bool bWatchSubtree,
        RegChangeNotifyFilter dwNotifyFilter,
        IntPtr hEvent,
        bool fAsynchronous);

    /// <summary>
    /// Fired on the UI thread when the theme settings change.
    /// </summary>
    public event Action? ThemeChanged;

    /// <summary>
    /// Starts watching for theme changes asynchronously.
    /// </summary>
    public void Start()
    {
        // The synchronous registry wait blocks a pool thread for as long as the watcher runs.
        _watchTask = Task.Run(() => WatchLoop(_cts.Token));
    }

    /// <summary>
    /// Stops watching and releases the registry handle.
    /// </summary>
    public void Stop()
    {
        // Closing the key ends the blocking wait so the Wait below can return. Cancelling first
        // means that wake-up is not reported as a theme change.
        _cts.Cancel();
        _key?.Close();
        _watchTask?.Wait();
    }
    /// <summary>
    /// Waits for registry changes and notifies the UI thread.
    /// </summary>
    private void WatchLoop(CancellationToken token)
    {
        // The key is opened on the watcher thread and kept in a field so Stop can close it.
        _key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
        if (_key == null)
            return;

        SafeRegistryHandle regHandle = _key.Handle;

        while (!token.IsCancellationRequested)
        {
            // Each notification fires once, so the call is re-armed on every pass. LAST_SET with
            // subtree watching reports any value written under the key, not only
            // AppsUseLightTheme. The event carries no value, so handlers must re-read it, for
            // example through IsLightTheme.
            int result = RegNotifyChangeKeyValue(
                regHandle.DangerousGetHandle(),
                true,
                RegChangeNotifyFilter.REG_NOTIFY_CHANGE_LAST_SET,
                IntPtr.Zero,
                false
                );

            if (result == 0 && !token.IsCancellationRequested)
            {
                // BeginInvoke queues the handlers without waiting for them, so a Stop on the UI
                // thread cannot wait for this thread while it waits for the UI thread. The UI
                // thread still runs them one at a time.
                AppDispatcher.BeginInvoke(() =>
                {
                    ThemeChanged?.Invoke();
                });
            }
        }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
        _cts.Dispose();
    }
}
