using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FidoKeyManager.Components;

public static class Utils
{
    /// <summary>
    /// How a key is reached: a HID device interface path is Usb (HidHelper), any other name is a
    /// PC/SC reader, Nfc (PcscHelper).
    /// </summary>
    public enum Type
    {
        Usb,
        Nfc
    }

    public static Type GetDeviceType(this string devicePath) =>
        devicePath.TrimStart().StartsWith(@"\\?\", StringComparison.Ordinal) || devicePath.StartsWith("/dev/", StringComparison.Ordinal)
            ? Type.Usb
            : Type.Nfc;

    /// <summary>
    /// Paths from USB events are lower case and may keep a leading space, so they are compared
    /// trimmed and case-insensitively.
    /// </summary>
    public static bool IsDevicePathEqual(string? path1, string? path2) =>
        string.Equals(path1?.Trim(), path2?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PKCS#11 text fields are blank padded and may hold NULs: both are dropped.
    /// </summary>
    public static string BytesToString(byte[]? bytes) =>
        bytes == null ? "" : Encoding.UTF8.GetString(bytes).Replace("\0", "").TrimEnd();

    public static string BytesToHex(byte[] bytes) => Convert.ToHexString(bytes);

    public static byte[] HexToBytes(string hex) => Convert.FromHexString(hex);

    public static bool IsHex(string text) => text.All(Uri.IsHexDigit);

    /// <summary>
    /// Bytewise AND, as long as the shorter of the two.
    /// </summary>
    public static byte[] AndBytes(byte[] data, byte[] mask) => data.Zip(mask, (a, b) => (byte)(a & b)).ToArray();

    /// <summary>
    /// Joins the trimmed, non-empty words with single spaces: "1", " to ", "8", " characters"
    /// gives "1 to 8 characters".
    /// </summary>
    public static string JoinWords(string[] words) =>
        string.Join(" ", words.Select(w => w.Trim()).Where(w => w.Length > 0));

    /// <summary>
    /// The joined words behind the separator, to be appended to a list: ", Retries left 8".
    /// </summary>
    public static string JoinWords(string separator, params string[] words) => separator + " " + JoinWords(words);

    /// <summary>
    /// Runs action on the calling thread. Meanwhile any other window of this process that shows
    /// up, such as the confirmation Windows opens when a root certificate is added, is brought to
    /// the front, so it does not wait unseen behind the main window.
    /// </summary>
    public static void BringToFront(Action action)
    {
        using var done = new CancellationTokenSource();
        uint processId = (uint)Environment.ProcessId;
        nint mainWindow = Process.GetCurrentProcess().MainWindowHandle;
        var watcher = Task.Run(async () =>
        {
            while (!done.IsCancellationRequested)
            {
                EnumWindows((hWnd, _) =>
                {
                    GetWindowThreadProcessId(hWnd, out uint owner);
                    if (owner != processId || hWnd == mainWindow || !IsWindowVisible(hWnd))
                    {
                        return true;
                    }

                    SetForegroundWindow(hWnd);
                    return false;
                }, 0);
                await Task.Delay(200);
            }
        });
        try
        {
            action();
        }
        finally
        {
            done.Cancel();
            watcher.Wait();
        }
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
}
