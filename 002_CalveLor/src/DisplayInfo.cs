/*
 * The host's monitors in the order the controller sees them as monitor 1, 2, …
 */
namespace CalveLor
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal sealed class DisplayInfo
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayDevice
        {
            public int Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string device, int index, ref DisplayDevice info, int flags);

        /// <summary>As Screen.DeviceName (\\.\DISPLAYn), which is also SharedDxgiCapture's key.</summary>
        public string DeviceName { get; set; }
        public Rectangle Bounds { get; set; }
        public bool Primary { get; set; }
        /// <summary>The CalveLor virtual display (driver CalveLor.Display) rather than a real monitor.</summary>
        public bool IsVirtual { get; set; }

        /// <summary>All screens from left to right, then top to bottom.</summary>
        public static DisplayInfo[] GetOrderedScreens()
        {
            return Screen.AllScreens
                .Select(screen => new DisplayInfo
                {
                    DeviceName = screen.DeviceName,
                    Bounds = screen.Bounds,
                    Primary = screen.Primary,
                    IsVirtual = IsCalveLorAdapter(screen.DeviceName)
                })
                .OrderBy(display => display.Bounds.X).ThenBy(display => display.Bounds.Y)
                .ToArray();
        }

        /// <summary>Index of the virtual display, -1 when there is none.</summary>
        public static int FindVirtual(DisplayInfo[] inventory)
        {
            return Array.FindIndex(inventory, display => display.IsVirtual);
        }

        /// <summary>
        /// The display to show after the topology changed: the one with the same device name, else
        /// the virtual display, else the fallback index clamped into the list (-1 for no display).
        /// </summary>
        public static int FindReplacement(DisplayInfo[] inventory, string deviceName, int fallbackIndex)
        {
            int index = Array.FindIndex(inventory,
                display => string.Equals(display.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) return index;
            index = FindVirtual(inventory);
            if (index >= 0) return index;
            return inventory.Length == 0 ? -1 : Math.Max(0, Math.Min(inventory.Length - 1, fallbackIndex));
        }

        private static bool IsCalveLorAdapter(string deviceName)
        {
            try
            {
                var device = new DisplayDevice { Size = Marshal.SizeOf(typeof(DisplayDevice)) };
                for (int i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
                {
                    if (string.Equals(device.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                        return (device.DeviceString + " " + device.DeviceId).IndexOf("CalveLor", StringComparison.OrdinalIgnoreCase) >= 0;
                    device.Size = Marshal.SizeOf(typeof(DisplayDevice));
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }
            return false;
        }
    }
}
