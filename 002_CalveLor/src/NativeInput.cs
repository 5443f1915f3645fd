/*
 * Host side: injects the controller's mouse and keyboard input into this PC with SendInput, and
 * tells the secure Winlogon desktop (which takes no input from a user process) by its name.
 */
namespace CalveLor
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal static class NativeInput
    {
        private const int InputMouse = 0, InputKeyboard = 1;
        private const uint MouseMoveFlag = 0x0001, MouseAbsolute = 0x8000, MouseVirtualDesk = 0x4000, MouseWheelFlag = 0x0800;
        /// <summary>Down and up flags of the left, right and middle buttons.</summary>
        private static readonly uint[] ButtonFlags = { 0x0002, 0x0004, 0x0008, 0x0010, 0x0020, 0x0040 };
        private const uint KeyExtended = 0x0001, KeyUp = 0x0002, KeyScanCode = 0x0008;

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput { public int X; public int Y; public int Data; public uint Flags; public uint Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput { public ushort VirtualKey; public ushort ScanCode; public uint Flags; public uint Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        /// <summary>INPUT: the union follows the type at pointer alignment (40 bytes on x64, 28 on x86).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Input { public int Type; public InputUnion Data; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
        private static extern uint MapVirtualKey(uint code, uint mapType);

        /// <summary>Every key goes by its virtual key, with its scan code filled in beside it. The
        /// Windows keys and letters must not go by scan code alone: Win+letter shortcuts need the
        /// virtual keys (the service's InputSender follows the same rule).</summary>
        public static bool ShouldUseScanCode(int virtualKey)
        {
            return false;
        }

        /// <summary>A point in a display's own pixels as a desktop point: the display's origin plus
        /// the point clamped to the display's last pixel.</summary>
        public static Point MapDisplayPoint(int x, int y, Rectangle display)
        {
            return new Point(display.X + Math.Max(0, Math.Min(display.Width - 1, x)),
                display.Y + Math.Max(0, Math.Min(display.Height - 1, y)));
        }

        /// <summary>Moves the pointer to (x, y) of the display (wire MouseMove coordinates).</summary>
        public static void MoveMouse(Rectangle display, int x, int y)
        {
            Point point = MapDisplayPoint(x, y, display);
            // Absolute input is normalised to 0..65535 over the virtual desktop; rounding up makes
            // Windows' scaling back (value × width / 65536) land on this very pixel.
            Rectangle desktop = SystemInformation.VirtualScreen;
            Send(Mouse(Normalize(point.X - desktop.X, desktop.Width), Normalize(point.Y - desktop.Y, desktop.Height),
                0, MouseMoveFlag | MouseAbsolute | MouseVirtualDesk));
        }

        /// <summary>Presses or releases button 1 (left), 2 (right) or 3 (middle) where the pointer
        /// is; other numbers are ignored.</summary>
        public static void MouseButton(int button, bool down)
        {
            if (button < 1 || button > 3) return;
            Send(Mouse(0, 0, 0, ButtonFlags[(button - 1) * 2 + (down ? 0 : 1)]));
        }

        /// <summary>Turns the vertical wheel by delta (120 per notch).</summary>
        public static void MouseWheel(int delta)
        {
            Send(Mouse(0, 0, delta, MouseWheelFlag));
        }

        public static void Key(int virtualKey, bool down)
        {
            ushort scanCode = (ushort)MapVirtualKey((uint)virtualKey, 0);
            uint flags = (down ? 0 : KeyUp) | (IsExtendedKey(virtualKey) ? KeyExtended : 0);
            bool byScanCode = ShouldUseScanCode(virtualKey) && scanCode != 0;
            var input = new Input { Type = InputKeyboard };
            input.Data.Keyboard = new KeyboardInput
            {
                VirtualKey = byScanCode ? (ushort)0 : (ushort)virtualKey,
                ScanCode = scanCode,
                Flags = flags | (byScanCode ? KeyScanCode : 0)
            };
            Send(input);
        }

        /// <summary>Keys on the extended part of the keyboard: the navigation block, the arrows,
        /// the Windows and menu keys, numpad divide, Num Lock, right Ctrl and right Alt.</summary>
        private static bool IsExtendedKey(int virtualKey)
        {
            return (virtualKey >= 0x21 && virtualKey <= 0x28) || virtualKey == 0x2D || virtualKey == 0x2E
                || (virtualKey >= 0x5B && virtualKey <= 0x5D) || virtualKey == 0x6F || virtualKey == 0x90
                || virtualKey == 0xA3 || virtualKey == 0xA5;
        }

        private static int Normalize(int offset, int size)
        {
            if (size <= 0) return 0;
            long value = ((long)offset * 65536 + size - 1) / size;
            return (int)Math.Max(0, Math.Min(65535, value));
        }

        private static Input Mouse(int x, int y, int data, uint flags)
        {
            var input = new Input { Type = InputMouse };
            input.Data.Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags };
            return input;
        }

        /// <summary>Throws when nothing was inserted, e.g. when a higher-integrity window or the
        /// secure desktop has the input.</summary>
        private static void Send(Input input)
        {
            if (SendInput(1, new[] { input }, Marshal.SizeOf(typeof(Input))) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "원격 입력을 전달하지 못했습니다.");
        }
    }

    internal static class InputDesktopState
    {
        /// <summary>Winlogon is the secure desktop (lock screen, UAC prompt, Ctrl+Alt+Del).</summary>
        public static bool IsSecureDesktopName(string name)
        {
            return string.Equals(name, "Winlogon", StringComparison.OrdinalIgnoreCase);
        }
    }
}
