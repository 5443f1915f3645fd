/*
 * CalveLor.DisplayHost.exe --watch-physical <service pid>: the display watcher. The service starts
 * it as SYSTEM on the console session's default desktop (EnsureDisplayWatcher). Once a second it
 * sets or resets DisplayTopology's physical-present event by whether a real monitor is attached,
 * then sets the ready event, until the service process ends.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace CalveLorService
{
    static class DisplayHostProgram
    {
        private const int AttachedToDesktop = 0x1, MirroringDriver = 0x8;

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

        /// <summary>
        /// Returns 0 after the service ended, 87 for other arguments and 5 when watching fails.
        /// </summary>
        static int Main(string[] args)
        {
            int servicePid;
            if (args.Length != 2 || !string.Equals(args[0], "--watch-physical", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(args[1], out servicePid))
                return 87;
            try
            {
                using (var service = Process.GetProcessById(servicePid))
                using (var present = new EventWaitHandle(false, EventResetMode.ManualReset, DisplayTopology.PhysicalPresentEventName))
                using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, DisplayTopology.ReadyEventName))
                {
                    // Present is settled before ready, so the service never reads a stale answer.
                    do
                    {
                        if (IsPhysicalDisplayPresent()) present.Set();
                        else present.Reset();
                        ready.Set();
                    } while (!service.WaitForExit(1000));
                }
                return 0;
            }
            catch (Exception ex)
            {
                ServiceLog.Write("실제 모니터 연결 감시 실패", ex);
                return 5;
            }
        }

        /// <summary>
        /// True when an adapter attached to the desktop is neither a mirror driver nor the CalveLor
        /// virtual display, whose description or device id names CalveLor (the agent's DisplayInfo
        /// rule).
        /// </summary>
        private static bool IsPhysicalDisplayPresent()
        {
            var device = new DisplayDevice { Size = Marshal.SizeOf(typeof(DisplayDevice)) };
            for (int i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                if ((device.StateFlags & AttachedToDesktop) != 0 && (device.StateFlags & MirroringDriver) == 0 &&
                    (device.DeviceString + " " + device.DeviceId).IndexOf("CalveLor", StringComparison.OrdinalIgnoreCase) < 0)
                    return true;
                device.Size = Marshal.SizeOf(typeof(DisplayDevice));
            }
            return false;
        }
    }
}
