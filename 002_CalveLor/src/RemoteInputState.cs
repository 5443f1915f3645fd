/*
 * Viewer-side bookkeeping for remote input: which keys and mouse buttons were sent as down, who owns
 * each key the low-level hook sees (this PC or the remote one), and when the keyboard is captured.
 * These rules hold no window or socket, so RemoteViewForm and the self-test use them alike.
 */
namespace CalveLor
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Mouse buttons sent as down (1 left, 2 right, 3 middle). Button 0 stands for any other button
    /// and is never tracked.
    /// </summary>
    internal sealed class RemoteMouseState
    {
        private readonly List<int> _held = new List<int>();

        public bool HasPressedButtons { get { return _held.Count > 0; } }

        /// <summary>True only when the button's state changes: a repeated press or the release of a
        /// button that is not held returns false.</summary>
        public bool Record(int button, bool down)
        {
            if (button <= 0) return false;
            if (!down) return _held.Remove(button);
            if (_held.Contains(button)) return false;
            _held.Add(button);
            return true;
        }

        /// <summary>Returns the held buttons, last pressed first, and forgets them.</summary>
        public int[] Drain()
        {
            int[] held = Enumerable.Reverse(_held).ToArray();
            _held.Clear();
            return held;
        }
    }

    /// <summary>Virtual keys sent as down, in press order.</summary>
    internal sealed class RemoteKeyState
    {
        private readonly List<int> _held = new List<int>();

        /// <summary>True only when the key's state changes.</summary>
        public bool Record(int virtualKey, bool down)
        {
            if (!down) return _held.Remove(virtualKey);
            if (_held.Contains(virtualKey)) return false;
            _held.Add(virtualKey);
            return true;
        }

        /// <summary>Returns the held keys in reverse press order (modifiers go up after the keys
        /// pressed with them) and forgets them.</summary>
        public int[] Drain()
        {
            int[] held = Enumerable.Reverse(_held).ToArray();
            _held.Clear();
            return held;
        }
    }

    /// <summary>
    /// Decides for each key the hook sees whether it belongs to the remote PC. The owner is fixed when
    /// the key goes down (remote while the viewer captures the keyboard, local otherwise) and kept
    /// until it goes up, so a down and its up always reach the same side.
    /// </summary>
    internal sealed class RemoteKeyboardOwnership
    {
        private readonly Dictionary<int, bool> _remoteByKey = new Dictionary<int, bool>();

        /// <summary>Returns true when the key belongs to the remote PC. <paramref name="changed"/> is
        /// true when the key went down or up, false for a repeated press or the release of a key
        /// that is not tracked (such a key is left to this PC).</summary>
        public bool Route(int virtualKey, bool down, bool capture, out bool changed)
        {
            bool remote;
            if (_remoteByKey.TryGetValue(virtualKey, out remote))
            {
                changed = !down;
                if (!down) _remoteByKey.Remove(virtualKey);
                return remote;
            }
            changed = down;
            if (!down) return false;
            _remoteByKey[virtualKey] = capture;
            return capture;
        }

        /// <summary>Forgets every remote-owned key (their releases were sent separately) and returns
        /// whether there was any.</summary>
        public bool ReleaseRemote()
        {
            int[] remoteKeys = _remoteByKey.Where(pair => pair.Value).Select(pair => pair.Key).ToArray();
            foreach (int key in remoteKeys) _remoteByKey.Remove(key);
            return remoteKeys.Length > 0;
        }
    }

    internal static class RemoteKeyboardCapturePolicy
    {
        /// <summary>Keys go to the remote PC only while the session runs with control and the
        /// viewer is shown, not minimized, in the foreground and focused on the screen.</summary>
        public static bool ShouldCapture(bool ended, bool canControl, bool disposed, bool visible,
            bool minimized, bool containsFocus, bool screenFocused, bool foreground)
        {
            return !ended && canControl && !disposed && visible && !minimized
                && containsFocus && screenFocused && foreground;
        }
    }
}
