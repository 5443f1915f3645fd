/*
 * Switches the CalveLor virtual monitor through SetupAPI. The device is a root-enumerated node of
 * the Display class with the hardware id Root\CalveLorDisplay, bound to the driver package that
 * the agent installs in the DisplayDriver folder beside the service. Older test nodes carry ids
 * that start with Root\CalveLorDisplayProbe and are removed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CalveLorService
{
    /// <summary>
    /// Static SetupAPI wrapper with no state between calls: each public method opens its own device
    /// information list, acts on the matching Display-class nodes and destroys the list before it
    /// returns.
    /// </summary>
    static class VirtualDisplayDevice
    {
        /// <summary>
        /// Matched against a node's first hardware id by whole-string equality, ignoring case, so a
        /// longer id that only begins with this text is not the virtual display.
        /// </summary>
        private const string HardwareId = @"Root\CalveLorDisplay";
        /// <summary>
        /// Longer than HardwareId, so HardwareId itself never counts as a probe, while ids such as
        /// this prefix plus "1" do.
        /// </summary>
        private const string LegacyProbePrefix = @"Root\CalveLorDisplayProbe";
        private static readonly Guid DisplayClass = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
        /// <summary>
        /// Values of the SetupAPI and newdev constants with the matching names (SPDRP_HARDWAREID,
        /// DIF_*, DICS_*, DICD_GENERATE_ID, INSTALLFLAG_FORCE).
        /// </summary>
        private const int SpdrpHardwareId = 1, DifRemove = 5, DifPropertyChange = 0x12,
            DifRegisterDevice = 0x19, DicsEnable = 1, DicsDisable = 2, DicsFlagGlobal = 1,
            DicdGenerateId = 1, InstallFlagForce = 1;
        /// <summary>
        /// SetupDiGetClassDevs and SetupDiCreateDeviceInfoList report failure with
        /// INVALID_HANDLE_VALUE, not zero, so results are compared against this.
        /// </summary>
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        /// <summary>
        /// Mirrors SP_DEVINFO_DATA; Size must be set before any SetupDi call that fills it, or the
        /// call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceInfoData
        {
            public int Size;
            public Guid ClassGuid;
            public int DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Mirrors SP_PROPCHANGE_PARAMS with its SP_CLASSINSTALL_HEADER flattened into the first
        /// two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PropChangeParams
        {
            public int HeaderSize, InstallFunction, StateChange, Scope, HwProfile;
        }

        /// <summary>
        /// A custom delegate is needed because the device is passed by ref, which the built-in
        /// generic delegates can't express; that is also why the lambdas spell out their parameter
        /// types.
        /// </summary>
        private delegate bool DeviceAction(IntPtr set, ref DeviceInfoData device);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiGetClassDevsW")]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr parent, int flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr set, int index, ref DeviceInfoData device);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData device,
            int property, out int type, byte[] buffer, int size, out int required);
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiSetDeviceRegistryPropertyW")]
        private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr set, ref DeviceInfoData device,
            int property, byte[] buffer, int size);
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiSetClassInstallParamsW")]
        private static extern bool SetupDiSetClassInstallParams(IntPtr set, ref DeviceInfoData device,
            ref PropChangeParams parameters, int size);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiCallClassInstaller(int function, IntPtr set, ref DeviceInfoData device);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr parent);
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetupDiCreateDeviceInfoW")]
        private static extern bool SetupDiCreateDeviceInfo(IntPtr set, string name, ref Guid classGuid,
            string description, IntPtr parent, int flags, ref DeviceInfoData device);
        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "UpdateDriverForPlugAndPlayDevicesW")]
        private static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr parent, string hardwareId,
            string infPath, int flags, out bool rebootRequired);

        /// <summary>
        /// Removes every legacy probe node, present or not, and returns how many were removed.
        /// </summary>
        public static int RemoveLegacyProbeDevices()
        {
            // A node whose removal returns false is not counted and raises nothing, so the result
            // can be lower than the number of probe nodes found.
            return ForEach(IsLegacyProbe,
                (IntPtr set, ref DeviceInfoData device) => SetupDiCallClassInstaller(DifRemove, set, ref device));
        }

        /// <summary>
        /// Enables the existing node or creates one and installs the driver on it. A no-op where
        /// the agent does not install the driver (32-bit Windows or builds before 22000); elsewhere
        /// a missing driver package raises FileNotFoundException.
        /// </summary>
        public static void EnsureEnabled()
        {
            if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Build < 22000) return;
            string inf = Path.Combine(Path.GetDirectoryName(typeof(VirtualDisplayDevice).Assembly.Location),
                "DisplayDriver", "CalveLor.Display.inf");
            if (!File.Exists(inf))
                throw new FileNotFoundException("CalveLor 가상 모니터 드라이버를 찾지 못했습니다.", inf);
            // ChangeState either returns true or throws, so any matching node makes this return
            // early, and a failed enable propagates without a new node being created.
            if (ForEach(IsVirtualDisplay, (IntPtr set, ref DeviceInfoData device) =>
                    ChangeState(set, ref device, DicsEnable)) > 0)
                return;
            // Copied into a local because the static readonly field can't be passed by ref.
            Guid displayClass = DisplayClass;
            IntPtr newSet = SetupDiCreateDeviceInfoList(ref displayClass, IntPtr.Zero);
            if (newSet == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var device = new DeviceInfoData { Size = Marshal.SizeOf(typeof(DeviceInfoData)) };
                // The hardware id property is a REG_MULTI_SZ: one null ends the id and a second
                // ends the list, so the 20-character id becomes 22 UTF-16 characters, 44 bytes.
                byte[] ids = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
                // The calls short-circuit, so GetLastWin32Error reports whichever step failed
                // first.
                if (!SetupDiCreateDeviceInfo(newSet, "Display", ref displayClass, "CalveLor Virtual Display",
                        IntPtr.Zero, DicdGenerateId, ref device) ||
                    !SetupDiSetDeviceRegistryProperty(newSet, ref device, SpdrpHardwareId, ids, ids.Length) ||
                    !SetupDiCallClassInstaller(DifRegisterDevice, newSet, ref device))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 가상 모니터 장치를 만들지 못했습니다.");
            }
            finally
            {
                // Only the list handle is released; the node registered with DIF_REGISTERDEVICE
                // remains, so the driver update below can find it by hardware id.
                SetupDiDestroyDeviceInfoList(newSet);
            }
            bool rebootRequired;
            // Matched by hardware id rather than by a handle, binding the INF to every present
            // device with that id, including the one just registered.
            if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HardwareId, inf, InstallFlagForce, out rebootRequired))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 가상 모니터 드라이버를 연결하지 못했습니다.");
        }

        /// <summary>
        /// Disables every matching node and ignores the count, so finding none is not an error; a
        /// failed state change still throws from ChangeState.
        /// </summary>
        public static void DisableIfPresent()
        {
            ForEach(IsVirtualDisplay, (IntPtr set, ref DeviceInfoData device) =>
                ChangeState(set, ref device, DicsDisable));
        }

        /// <summary>
        /// The node's id must equal the hardware id; probe ids are told apart by their prefix.
        /// </summary>
        public static bool SelfTest()
        {
            // Checks case-insensitive matching in both directions and that the shared prefix
            // doesn't let either id pass for the other.
            return IsVirtualDisplay(HardwareId.ToUpperInvariant()) &&
                !IsVirtualDisplay(LegacyProbePrefix + "1") &&
                IsLegacyProbe(LegacyProbePrefix.ToLowerInvariant() + "1") &&
                !IsLegacyProbe(HardwareId);
        }

        private static bool IsVirtualDisplay(string hardwareId)
        {
            return string.Equals(hardwareId, HardwareId, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLegacyProbe(string hardwareId)
        {
            return hardwareId.StartsWith(LegacyProbePrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the action on every Display-class node, present or not, whose first hardware id
        /// matches, and counts the actions that returned true.
        /// </summary>
        private static int ForEach(Predicate<string> match, DeviceAction action)
        {
            Guid displayClass = DisplayClass;
            // Flags of zero omit DIGCF_PRESENT, so nodes that are installed but not currently
            // present are enumerated too.
            IntPtr set = SetupDiGetClassDevs(ref displayClass, null, IntPtr.Zero, 0);
            if (set == InvalidHandle) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                int count = 0;
                // One structure is reused for every index; Size is set once and stays valid across
                // enumeration calls.
                var device = new DeviceInfoData { Size = Marshal.SizeOf(typeof(DeviceInfoData)) };
                // A hardware id list longer than 2048 bytes makes the property call fail, and that
                // node is skipped by the continue below.
                var buffer = new byte[2048];
                // Enumeration stops at the first index for which SetupDiEnumDeviceInfo returns
                // false, normally past the last node.
                for (int index = 0; SetupDiEnumDeviceInfo(set, index, ref device); index++)
                {
                    int type, required;
                    if (!SetupDiGetDeviceRegistryProperty(set, ref device, SpdrpHardwareId, out type,
                            buffer, buffer.Length, out required)) continue;
                    // required is a byte count and is capped at the buffer length;
                    // "Root\CalveLorDisplay\0\0" splits on nulls to give "Root\CalveLorDisplay" as
                    // the first id.
                    string first = Encoding.Unicode.GetString(buffer, 0, Math.Min(required, buffer.Length))
                        .Split('\0')[0];
                    // The action runs only for nodes that match, and only those for which it
                    // returns true are counted.
                    if (match(first) && action(set, ref device)) count++;
                }
                return count;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        private static bool ChangeState(IntPtr set, ref DeviceInfoData device, int state)
        {
            // HeaderSize is the 8-byte class install header (two ints); HwProfile stays 0 because
            // the global scope covers all hardware profiles.
            var parameters = new PropChangeParams
            {
                HeaderSize = 8,
                InstallFunction = DifPropertyChange,
                StateChange = state,
                Scope = DicsFlagGlobal
            };
            // The parameters must be attached to the node before DIF_PROPERTYCHANGE is called,
            // since the class installer reads them from there.
            if (!SetupDiSetClassInstallParams(set, ref device, ref parameters, Marshal.SizeOf(typeof(PropChangeParams))) ||
                !SetupDiCallClassInstaller(DifPropertyChange, set, ref device))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CalveLor 가상 모니터 상태를 바꾸지 못했습니다.");
            return true;
        }
    }
}
