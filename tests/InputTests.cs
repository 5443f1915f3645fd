/*
 * Unit tests for the input path of a remote session. They check how held mouse buttons and keys
 * are recorded and drained, which end a key belongs to from press to release, and when the
 * keyboard is captured. They also cover how a point in the view maps to remote pixels and which
 * cursor a shape id selects. On the host, they cover how remote pixels become desktop points,
 * which desktop name counts as secure, and which display stands in for a missing one. The last
 * test checks what reaches SendInput, as written to CALVELOR_INPUT_LOG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CalveLor.Tests
{
    public class InputTests
    {
        [Fact]
        public void MouseStateRecordsOnlyChangesAndDrainsHeldButtons()
        {
            var mouse = new RemoteMouseState();
            // Record returns whether the state changed. A repeated press of 1 and a release of the
            // unpressed button 3 give false. After 1 and 2 are pressed and 1 released, Drain
            // returns 2, the one still held, and clears it.
            Assert.Equal(new[] { true, false, true, true, false },
                new[] { mouse.Record(1, true), mouse.Record(1, true), mouse.Record(2, true), mouse.Record(1, false), mouse.Record(3, false) });
            Assert.Equal(new[] { 2 }, mouse.Drain());
            Assert.False(mouse.HasPressedButtons);
            // Twenty press-release cycles leave nothing held, so nothing is drained.
            for (int pass = 0; pass < 20; pass++)
            {
                Assert.True(mouse.Record(1, true) && mouse.Record(1, false));
                Assert.False(mouse.HasPressedButtons);
                Assert.Empty(mouse.Drain());
            }
        }

        [Fact]
        public void KeyStateDrainsHeldKeysInReversePressOrder()
        {
            var keys = new RemoteKeyState();
            // The repeated press of 65 is no change. After 65 is released, only 17 is still held.
            Assert.Equal(new[] { true, true, false, true },
                new[] { keys.Record(17, true), keys.Record(65, true), keys.Record(65, true), keys.Record(65, false) });
            Assert.Equal(new[] { 17 }, keys.Drain());
            keys.Record(16, true); keys.Record(66, true);
            // 16 then 66 pressed drain as 66, 16: the last pressed comes first.
            Assert.Equal(new[] { 66, 16 }, keys.Drain());
            for (int pass = 0; pass < 20; pass++)
            {
                Assert.True(keys.Record(91, true) && keys.Record(68, true) && keys.Record(68, false) && keys.Record(91, false));
                Assert.Empty(keys.Drain());
            }
            keys.Record(91, true); keys.Record(68, true);
            // After the twenty empty cycles, 91 then 68 still drain in reverse, as 68, 91.
            Assert.Equal(new[] { 68, 91 }, keys.Drain());
        }

        /// <summary>
        /// Turns one routing decision into R or L for the remote or local end. It adds + when Route
        /// reports a change and - when it does not.
        /// </summary>
        private static string Route(RemoteKeyboardOwnership ownership, int key, bool down, bool capture)
        {
            bool remote = ownership.Route(key, down, capture, out bool changed);
            return (remote ? "R" : "L") + (changed ? "+" : "-");
        }

        [Fact]
        public void KeyboardOwnershipIsDecidedAtPressAndKeptUntilRelease()
        {
            var ownership = new RemoteKeyboardOwnership();
            // Trace for key 17. Pressed without capture, it goes local (L+); its repeat with
            // capture stays local (L-) and its release goes local (L+). Pressed again with
            // capture, it goes remote (R+), and its repeat and release without capture still go
            // remote (R-, R+).
            Assert.Equal(new[] { "L+", "L-", "L+", "R+", "R-", "R+" }, new[]
            {
                Route(ownership, 17, true, false), Route(ownership, 17, true, true), Route(ownership, 17, false, true),
                Route(ownership, 17, true, true), Route(ownership, 17, true, false), Route(ownership, 17, false, false)
            });
            for (int pass = 0; pass < 20; pass++)
                Assert.Equal(new[] { "R+", "R-", "R+" }, new[]
                    { Route(ownership, 91, true, true), Route(ownership, 91, true, true), Route(ownership, 91, false, false) });
            // Keys 91 and 68 are held remotely when ReleaseRemote runs, so it returns true. Their
            // later releases route local and report no change.
            Assert.Equal("R+", Route(ownership, 91, true, true));
            Assert.Equal("R+", Route(ownership, 68, true, true));
            Assert.True(ownership.ReleaseRemote());
            Assert.Equal("L-", Route(ownership, 68, false, false));
            Assert.Equal("L-", Route(ownership, 91, false, false));
            // With nothing held remotely, ReleaseRemote returns false.
            Assert.False(ownership.ReleaseRemote());
        }

        [Fact]
        public void CapturePolicyNeedsEveryCondition()
        {
            // The one accepted combination has the first, third and fifth inputs false and the
            // rest true. Each refused case flips one of them: the eighth, then the fifth, then the
            // first.
            Assert.True(RemoteKeyboardCapturePolicy.ShouldCapture(false, true, false, true, false, true, true, true));
            Assert.False(RemoteKeyboardCapturePolicy.ShouldCapture(false, true, false, true, false, true, true, false));
            Assert.False(RemoteKeyboardCapturePolicy.ShouldCapture(false, true, false, true, true, true, true, true));
            Assert.False(RemoteKeyboardCapturePolicy.ShouldCapture(true, true, false, true, false, true, true, true));
        }

        [Fact]
        public void PointerMapperUsesPictureBoxZoomAndReachesTheLastPixel()
        {
            Size view = new Size(1000, 1000), portrait = new Size(1080, 1920), landscape = new Size(1920, 1080);
            // With a 1000×1000 view and a 1080×1920 image, the height fills the view. The width
            // becomes 1080 × 1000 / 1920 = 562.5, kept as 562, and centring gives x = (1000 − 562)
            // / 2 = 219. The test pins the height at 999.
            Rectangle zoom = RemotePointerMapper.GetZoomBounds(view, portrait);
            Assert.Equal(new Rectangle(219, 0, 562, 999), zoom);
            // A point one pixel left of the image maps to nothing.
            Assert.False(RemotePointerMapper.TryMap(new Point(zoom.Left - 1, zoom.Top), view, portrait, portrait, out _));
            Assert.True(RemotePointerMapper.TryMap(zoom.Location, view, portrait, portrait, out Point mapped));
            Assert.Equal(Point.Empty, mapped);
            // The last point inside the image, (780, 998), maps to the target's last pixel, (1079,
            // 1919), not one short of it.
            Assert.True(RemotePointerMapper.TryMap(new Point(zoom.Right - 1, zoom.Bottom - 1), view, portrait, portrait, out mapped));
            Assert.Equal(new Point(1079, 1919), mapped);
            zoom = RemotePointerMapper.GetZoomBounds(view, landscape);
            // The same holds for landscape, where the width fills the view instead.
            Assert.True(RemotePointerMapper.TryMap(new Point(zoom.Right - 1, zoom.Bottom - 1), view, landscape, landscape, out mapped));
            Assert.Equal(new Point(1919, 1079), mapped);
            // During a monitor switch the target is empty and nothing maps.
            Assert.False(RemotePointerMapper.TryMap(new Point(500, 500), view, landscape, Size.Empty, out _));
        }

        [Fact]
        public void CursorShapeIdsMapToTheStandardCursors()
        {
            // Ids 0 and 5 to 8 map to these standard cursors. An unknown id, such as 255, falls
            // back to the arrow.
            Assert.Same(Cursors.Arrow, RemoteCursorShape.ToWindowsCursor(0));
            Assert.Same(Cursors.SizeNWSE, RemoteCursorShape.ToWindowsCursor(5));
            Assert.Same(Cursors.SizeNESW, RemoteCursorShape.ToWindowsCursor(6));
            Assert.Same(Cursors.SizeWE, RemoteCursorShape.ToWindowsCursor(7));
            Assert.Same(Cursors.SizeNS, RemoteCursorShape.ToWindowsCursor(8));
            Assert.Same(Cursors.Arrow, RemoteCursorShape.ToWindowsCursor(255));
        }

        [Fact]
        public void HostRulesMapDisplayPointsAndPickDisplays()
        {
            // 91 and 92 are the Windows keys and 65 is the A key; none of them is sent by scan
            // code.
            Assert.False(NativeInput.ShouldUseScanCode(91) || NativeInput.ShouldUseScanCode(92) || NativeInput.ShouldUseScanCode(65));
            Rectangle left = new Rectangle(-1080, 0, 1080, 1920), center = new Rectangle(100, 200, 1920, 1080);
            // Remote pixels are offset by the display's origin. On the left display, which starts
            // at x = −1080, (0, 0) becomes (−1080, 0) and (1079, 1919) becomes its last pixel,
            // (−1, 1919). An out-of-range (9999, 9999) is clamped to that same pixel.
            Assert.Equal(new Point(-1080, 0), NativeInput.MapDisplayPoint(0, 0, left));
            Assert.Equal(new Point(-1, 1919), NativeInput.MapDisplayPoint(1079, 1919, left));
            Assert.Equal(new Point(-1, 1919), NativeInput.MapDisplayPoint(9999, 9999, left));
            // 100 + 1919 = 2019 and 200 + 1079 = 1279.
            Assert.Equal(new Point(2019, 1279), NativeInput.MapDisplayPoint(1919, 1079, center));
            Assert.True(InputDesktopState.IsSecureDesktopName("Winlogon"));
            Assert.False(InputDesktopState.IsSecureDesktopName("") || InputDesktopState.IsSecureDesktopName("Default"));
            var inventory = new[]
            {
                new DisplayInfo { DeviceName = @"\\.\DISPLAY1", Bounds = left },
                new DisplayInfo { DeviceName = @"\\.\DISPLAY2", Bounds = center, Primary = true },
            };
            // No display is marked virtual yet, so FindVirtual gives −1.
            Assert.Equal(-1, DisplayInfo.FindVirtual(inventory));
            // The name matches DISPLAY2 despite the different letter case.
            Assert.Equal(1, DisplayInfo.FindReplacement(inventory, @"\\.\display2", 0));
            // An unknown name with index 7, past both displays, gives 1, the primary display.
            Assert.Equal(1, DisplayInfo.FindReplacement(inventory, @"\\.\CALVELOR-MISSING", 7));
            inventory[0].IsVirtual = true;
            // Once display 0 is virtual, the unknown name with index 1 gives 0, the virtual
            // display, and not the display at index 1.
            Assert.Equal(0, DisplayInfo.FindReplacement(inventory, @"\\.\CALVELOR-MISSING", 1));
        }

        [Fact]
        public void InjectedInputReachesSendInputAsDesktopPixels()
        {
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CALVELOR_INPUT_LOG", log);
            try
            {
                // The last display from GetOrderedScreens is used. The x value is its last column
                // and 9999 lies past its bottom, so the move should land on its bottom-right
                // pixel.
                DisplayInfo display = DisplayInfo.GetOrderedScreens().Last();
                Rectangle bounds = display.Bounds, desktop = SystemInformation.VirtualScreen;
                NativeInput.MoveMouse(bounds, bounds.Width - 1, 9999);
                NativeInput.MouseButton(2, true);
                NativeInput.Key(0x25, false);
                string[] lines = File.ReadAllLines(log);
                // One line per injected input: the move, the button and the key.
                Assert.Equal(3, lines.Length);
                // The first field names the kind of input; the remaining fields are numbers.
                int[] move = lines[0].Split(' ').Skip(1).Select(int.Parse).ToArray();
                // Windows turns normalised absolute input back into pixels as value × size / 65536.
                Assert.Equal(new Point(bounds.Right - 1, bounds.Bottom - 1), new Point(
                    desktop.X + (int)((long)move[0] * desktop.Width / 65536), desktop.Y + (int)((long)move[1] * desktop.Height / 65536)));
                // These are SendInput's absolute, virtual-desktop and move flags. Coordinates are
                // therefore normalised over the whole virtual screen, which is why the check above
                // uses SystemInformation.VirtualScreen.
                Assert.Equal(0x8000 | 0x4000 | 0x0001, move[3]);
                // Pressing button 2 gives flag 8, SendInput's right-button-down flag.
                Assert.Equal("mouse 0 0 0 8", lines[1]);
                // Key 0x25 is 37, the left arrow. With down set to false, the flags are 3: key-up
                // (2) plus extended-key (1), since the arrow keys are extended keys.
                Assert.Equal("key 37 0 3", lines[2]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CALVELOR_INPUT_LOG", null);
                File.Delete(log);
            }
        }
    }
}
