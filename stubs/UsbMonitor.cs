// Stand-in for the UsbMonitor library (not served here): UsbEventArgs, whose text MainViewModel
// parses, and an attached property that registers a window for device-interface notifications
// (RegisterDeviceNotification), hooks WM_DEVICECHANGE and executes the bound command.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace UsbMonitor
{
    public enum UsbDeviceChange
    {
        Arrival,
        RemoveComplete
    }

    public class UsbEventArgs(UsbDeviceChange action, string deviceInterface, string name) : EventArgs
    {
        public UsbDeviceChange Action { get; } = action;

        /// <summary>"HID" for HID interfaces, else the interface class GUID.</summary>
        public string DeviceInterface { get; } = deviceInterface;

        /// <summary>The device interface path.</summary>
        public string Name { get; } = name;

        public override string ToString() => $"{Action} DeviceInterface={DeviceInterface} Name ={Name}";
    }
}

namespace WpfUsbMonitor
{
    using UsbMonitor;

    public static class UsbNotification
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;
        private static readonly Guid HidInterfaceClass = new("4D1E55B2-F16F-11CF-88CB-001111000030");

        public static readonly DependencyProperty UsbCommandProperty = DependencyProperty.RegisterAttached(
            "UsbCommand", typeof(ICommand), typeof(UsbNotification), new PropertyMetadata(null, OnUsbCommandChanged));

        public static ICommand? GetUsbCommand(DependencyObject element) => (ICommand?)element.GetValue(UsbCommandProperty);

        public static void SetUsbCommand(DependencyObject element, ICommand? value) => element.SetValue(UsbCommandProperty, value);

        private static void OnUsbCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window window || e.OldValue != null)
            {
                return;
            }

            if (new WindowInteropHelper(window).Handle != 0)
            {
                Register(window);
            }
            else
            {
                window.SourceInitialized += (_, _) => Register(window);
            }
        }

        private static void Register(Window window)
        {
            nint hwnd = new WindowInteropHelper(window).Handle;
            var filter = new DEV_BROADCAST_DEVICEINTERFACE_FILTER
            {
                dbcc_size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE_FILTER>(),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
            };
            nint notification = RegisterDeviceNotificationW(hwnd, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
            window.Closed += (_, _) => UnregisterDeviceNotification(notification);
            HwndSource.FromHwnd(hwnd).AddHook((nint _, int msg, nint wParam, nint lParam, ref bool _) =>
            {
                if (msg == WM_DEVICECHANGE && lParam != 0 && (wParam == DBT_DEVICEARRIVAL || wParam == DBT_DEVICEREMOVECOMPLETE)
                    && Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    var classGuid = Marshal.PtrToStructure<Guid>(lParam + 12);
                    string name = Marshal.PtrToStringUni(lParam + 28) ?? "";
                    var args = new UsbEventArgs(
                        wParam == DBT_DEVICEARRIVAL ? UsbDeviceChange.Arrival : UsbDeviceChange.RemoveComplete,
                        classGuid == HidInterfaceClass ? "HID" : classGuid.ToString(),
                        name);
                    ICommand? command = GetUsbCommand(window);
                    if (command?.CanExecute(args) == true)
                    {
                        command.Execute(args);
                    }
                }

                return 0;
            });
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE_FILTER
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint RegisterDeviceNotificationW(nint hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE_FILTER notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(nint handle);
    }
}
