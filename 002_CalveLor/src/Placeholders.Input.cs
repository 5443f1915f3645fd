// PLACEHOLDER (temporary, issue 5 replaces this file): signatures only, so the project compiles.
using System; using System.Drawing; using System.Windows.Forms;
namespace CalveLor {
internal sealed class RemoteMouseState { public bool Record(int button, bool down) { throw new NotImplementedException(); } public int[] Drain() { throw new NotImplementedException(); } public bool HasPressedButtons => false; }
internal sealed class RemoteKeyState { public bool Record(int vk, bool down) { throw new NotImplementedException(); } public int[] Drain() { throw new NotImplementedException(); } }
internal sealed class RemoteKeyboardOwnership { public bool Route(int vk, bool down, bool capture, out bool changed) { throw new NotImplementedException(); } public bool ReleaseRemote() { throw new NotImplementedException(); } }
internal static class RemoteKeyboardCapturePolicy { public static bool ShouldCapture(bool ended, bool canControl, bool disposed, bool visible, bool minimized, bool containsFocus, bool screenFocused, bool foreground) { throw new NotImplementedException(); } }
internal static class RemotePointerMapper { public static Rectangle GetZoomBounds(Size client, Size image) { throw new NotImplementedException(); } public static bool TryMap(Point local, Size client, Size image, Size target, out Point remote) { throw new NotImplementedException(); } }
internal static class RemoteCursorShape { public static Cursor ToWindowsCursor(byte shape) { throw new NotImplementedException(); } public static byte FromCurrentCursor() { throw new NotImplementedException(); } }
internal sealed class RemoteKeyboardHook : IDisposable { public RemoteKeyboardHook(Func<bool> shouldCapture, Action<int,bool> keyChanged, Action releaseAll) { } public bool Installed => false; public void ReleaseOwnership() { } public void Dispose() { } }
internal static class NativeInput { public static bool ShouldUseScanCode(int vk) { throw new NotImplementedException(); } public static Point MapDisplayPoint(int x, int y, Rectangle display) { throw new NotImplementedException(); }
  public static void MoveMouse(Rectangle display, int x, int y) { throw new NotImplementedException(); } public static void MouseButton(int button, bool down) { throw new NotImplementedException(); } public static void MouseWheel(int delta) { throw new NotImplementedException(); } public static void Key(int virtualKey, bool down) { throw new NotImplementedException(); } }
internal static class InputDesktopState { public static bool IsSecureDesktopName(string name) { throw new NotImplementedException(); } }
internal sealed class DisplayInfo { public string DeviceName => null; public Rectangle Bounds => Rectangle.Empty; public bool Primary => false;
  public static DisplayInfo[] GetOrderedScreens() { throw new NotImplementedException(); } public static int FindVirtual(DisplayInfo[] inventory) { throw new NotImplementedException(); } public static int FindReplacement(DisplayInfo[] inventory, string deviceName, int fallbackIndex) { throw new NotImplementedException(); } }
}
