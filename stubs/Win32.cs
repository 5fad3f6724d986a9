// Stand-in for the CsWin32 source generator (Microsoft.Windows.CsWin32, not served here): the Win32
// types the program names, with their real Win32 values, and GetModuleHandle/GetProcAddress over kernel32.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// This stub defines only the listed codes, while the CsWin32-generated WIN32_ERROR carries the
    /// full set of Win32 error codes, so any other code shows up here only as an unnamed number.
    /// </summary>
    public enum WIN32_ERROR : uint
    {
        NO_ERROR = 0,
        ERROR_SUCCESS = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_GEN_FAILURE = 31,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INVALID_PASSWORD = 86,
        ERROR_ALREADY_EXISTS = 183,
        ERROR_TIMEOUT = 1460,
        ERROR_RETRY = 1237,
        ERROR_OPERATION_ABORTED = 995,
        ERROR_NOT_AUTHENTICATED = 1244,
        ERROR_BAD_DEVICE_PATH = 330,
        ERROR_UNKNOWN_PRODUCT = 1605,
        ERROR_APP_DATA_NOT_FOUND = 4400,
        ERROR_GENERIC_COMMAND_FAILED = 14109,
    }

    /// <summary>A function pointer from GetProcAddress.</summary>
    public readonly struct FARPROC
    {
        public readonly nint Value;

        public FARPROC(nint value) => Value = value;

        public bool IsNull => Value == 0;

        public static implicit operator nint(FARPROC value) => value.Value;
    }
}

namespace Windows.Win32.System.LibraryLoader
{
}

namespace Windows.Win32
{
    using Windows.Win32.Foundation;

    /// <summary>A module handle; GetModuleHandle's handle does not own the module, so it is never freed.</summary>
    public class FreeLibrarySafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public FreeLibrarySafeHandle(nint handle, bool ownsHandle) : base(ownsHandle) => SetHandle(handle);

        protected override bool ReleaseHandle() => NativeMethods.FreeLibrary(handle);
    }

    public static class PInvoke
    {
        public static FreeLibrarySafeHandle GetModuleHandle(string moduleName) =>
            new(NativeMethods.GetModuleHandleW(moduleName), false);

        public static FARPROC GetProcAddress(SafeHandle module, string procName)
        {
            bool added = false;
            module.DangerousAddRef(ref added);
            try
            {
                return new FARPROC(NativeMethods.GetProcAddress(module.DangerousGetHandle(), procName));
            }
            finally
            {
                if (added)
                {
                    module.DangerousRelease();
                }
            }
        }
    }

    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint GetModuleHandleW(string lpModuleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false, SetLastError = true)]
        internal static extern nint GetProcAddress(nint hModule, string lpProcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeLibrary(nint hModule);
    }
}
