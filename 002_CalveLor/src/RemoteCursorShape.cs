/*
 * The one-byte cursor shape id of the CursorShape message. The host reads its current system
 * cursor into an id; the viewer shows the id as its own cursor, since frames carry no cursor.
 */
namespace CalveLor
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    internal static class RemoteCursorShape
    {
        /// <summary>Standard cursor ids (IDC_*) in shape id order: 0 arrow, 1 I-beam, 2 wait,
        /// 3 cross, 4 hand, 5–8 the size cursors NWSE, NESW, WE, NS, 9 size-all, 10 no,
        /// 11 app-starting, 12 help.</summary>
        private static readonly int[] SystemCursorIds =
        {
            32512, 32513, 32514, 32515, 32649, 32642, 32643, 32644, 32645, 32646, 32648, 32650, 32651
        };

        [StructLayout(LayoutKind.Sequential)]
        private struct CursorInfo
        {
            public int Size;
            public int Flags;
            public IntPtr Cursor;
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetCursorInfo(ref CursorInfo info);
        [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
        private static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorId);

        public static Cursor ToWindowsCursor(byte shape)
        {
            switch (shape)
            {
                case 1: return Cursors.IBeam;
                case 2: return Cursors.WaitCursor;
                case 3: return Cursors.Cross;
                case 4: return Cursors.Hand;
                case 5: return Cursors.SizeNWSE;
                case 6: return Cursors.SizeNESW;
                case 7: return Cursors.SizeWE;
                case 8: return Cursors.SizeNS;
                case 9: return Cursors.SizeAll;
                case 10: return Cursors.No;
                case 11: return Cursors.AppStarting;
                case 12: return Cursors.Help;
                default: return Cursors.Arrow;
            }
        }

        /// <summary>Host side: the id of the system cursor now shown; 0 (arrow) for a hidden or
        /// application-defined cursor, or when it cannot be read.</summary>
        public static byte FromCurrentCursor()
        {
            var info = new CursorInfo { Size = Marshal.SizeOf(typeof(CursorInfo)) };
            if (!GetCursorInfo(ref info) || (info.Flags & 1) == 0 || info.Cursor == IntPtr.Zero) return 0;
            for (int shape = 0; shape < SystemCursorIds.Length; shape++)
            {
                if (LoadCursor(IntPtr.Zero, (IntPtr)SystemCursorIds[shape]) == info.Cursor) return (byte)shape;
            }
            return 0;
        }
    }
}
