/*
 * Low-level keyboard hook of the remote viewer. Form key events never see keys the system keeps
 * for itself (Alt+Tab, the Windows keys, …); the hook sees every key before that and sends the
 * ones that belong to the remote PC there instead of to this PC.
 */
namespace CalveLor
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Must be created on the UI thread: the system calls the hook through that thread's message
    /// loop. Installed is false when the hook cannot be set, and the viewer then uses its own key
    /// events.
    /// </summary>
    internal sealed class RemoteKeyboardHook : IDisposable
    {
        private const int KeyboardLowLevel = 13;
        private const int KeyDown = 0x0100, KeyUp = 0x0101, SystemKeyDown = 0x0104, SystemKeyUp = 0x0105;

        private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookId, HookProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        private readonly Func<bool> _shouldCapture;
        private readonly Action<int, bool> _keyChanged;
        private readonly Action _releaseAll;
        private readonly RemoteKeyboardOwnership _ownership = new RemoteKeyboardOwnership();
        /// <summary>Kept in a field so the collector does not free the delegate the system calls.</summary>
        private readonly HookProc _callback;
        private IntPtr _hook;

        public RemoteKeyboardHook(Func<bool> shouldCapture, Action<int, bool> keyChanged, Action releaseAll)
        {
            _shouldCapture = shouldCapture;
            _keyChanged = keyChanged;
            _releaseAll = releaseAll;
            _callback = OnKey;
            try
            {
                _hook = SetWindowsHookEx(KeyboardLowLevel, _callback,
                    Marshal.GetHINSTANCE(typeof(RemoteKeyboardHook).Module), 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _hook = IntPtr.Zero;
            }
            if (_hook == IntPtr.Zero) AppLog.Info("저수준 키보드 훅을 설치하지 못해 창 키 이벤트를 사용합니다.");
        }

        public bool Installed { get { return _hook != IntPtr.Zero; } }

        /// <summary>Forgets the keys held for the remote PC; the viewer sends their releases.</summary>
        public void ReleaseOwnership()
        {
            _ownership.ReleaseRemote();
        }

        private IntPtr OnKey(int code, IntPtr message, IntPtr data)
        {
            try
            {
                int kind = message.ToInt32();
                bool down = kind == KeyDown || kind == SystemKeyDown;
                if (code >= 0 && (down || kind == KeyUp || kind == SystemKeyUp))
                {
                    // KBDLLHOOKSTRUCT starts with the virtual key.
                    int virtualKey = Marshal.ReadInt32(data);
                    bool changed;
                    if (_ownership.Route(virtualKey, down, _shouldCapture(), out changed))
                    {
                        if (changed) _keyChanged(virtualKey, down);
                        return (IntPtr)1;
                    }
                    // A new local key while remote keys are still held means capture was lost
                    // without a focus change: those keys are released on the remote PC.
                    if (down && changed && _ownership.ReleaseRemote()) _releaseAll();
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("키보드 훅 처리 실패", ex);
            }
            return CallNextHookEx(_hook, code, message, data);
        }

        public void Dispose()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
