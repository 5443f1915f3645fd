/*
 * Watches the local Windows clipboard for file lists and text, reports changes through two events,
 * and writes content received from the remote side without reporting it back. A background STA
 * thread owns a hidden form registered as a clipboard format listener. Its update messages call
 * ClipboardChanged, and public calls are queued onto the same thread with RunOnClipboardThread, so
 * the observed and ignored fields are touched only there and both events fire on that thread.
 * Echoes are suppressed by arming a one-shot ignored value before each write and dropping the next
 * notification that matches it. File lists always take precedence over text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class ClipboardSyncAgent : IDisposable
    {
        /// <summary>
        /// 921600 bytes is 900 × 1024; text above this is neither read nor applied.
        /// </summary>
        public const int MaxUtf8Bytes = 921600;
        private const int ClipboardUpdateMessage = 0x031D;
        private const int MaxClipboardPaths = 100;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr window);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr window);

        private readonly Thread _thread;
        /// <summary>
        /// Signalled once the window handle exists, or once creation has failed, so the constructor
        /// can return.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        /// <summary>
        /// Written on the clipboard thread and read from other threads; while it is null, queued
        /// actions are dropped.
        /// </summary>
        private ClipboardWindow _window;
        /// <summary>
        /// The last text and the last file signature already reported or written; a notification
        /// that repeats them is not reported again.
        /// </summary>
        private string _lastObserved;
        private string _lastObservedFiles;
        /// <summary>
        /// One-shot markers for content just written from the remote side; the flags, not null
        /// checks, say whether a marker is armed.
        /// </summary>
        private string _ignoredRemoteText;
        private string _ignoredRemoteFiles;
        private bool _hasIgnoredRemoteText;
        private bool _hasIgnoredRemoteFiles;
        private bool _disposed;

        public event Action<string> TextChanged;
        public event Action<string[]> FilesChanged;

        /// <summary>
        /// Waits at most 2000 ms for the window. On timeout it only logs, and every queued action
        /// is dropped until _window is set.
        /// </summary>
        public ClipboardSyncAgent()
        {
            _thread = new Thread(ThreadMain);
            _thread.IsBackground = true;
            _thread.Name = "CalveLor Clipboard";
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            if (!_ready.Wait(2000))
                AppLog.Info("Windows 클립보드 감시 창을 시작하지 못했습니다.");
        }

        private void ThreadMain()
        {
            try
            {
                using (var window = new ClipboardWindow(this))
                {
                    _window = window;
                    // Reading Handle creates the window now, so OnHandleCreated registers the
                    // listener and signals _ready before the message loop starts.
                    IntPtr handle = window.Handle;
                    // Runs the message loop on this thread until the form closes.
                    Application.Run(window);
                }
            }
            catch (Exception exception)
            {
                AppLog.Error("클립보드 감시 오류", exception);
                // Releases the waiting constructor early when window creation or the loop fails.
                _ready.Set();
            }
            finally
            {
                _window = null;
            }
        }

        private void WindowReady(ClipboardWindow window, bool listening)
        {
            _window = window;
            if (!listening)
                AppLog.Info("Windows 클립보드 변경 알림 등록 실패 · 오류 " +
                            Marshal.GetLastWin32Error());
            _ready.Set();
        }

        /// <summary>
        /// Reports the current clipboard regardless of what was reported before, and records it so
        /// the following notification for the same content stays quiet. Files win over text, and
        /// nothing is raised when neither can be read.
        /// </summary>
        public void PublishCurrent()
        {
            RunOnClipboardThread(() =>
            {
                string[] files;
                if (TryReadFiles(out files))
                {
                    _lastObservedFiles = FileSignature(files);
                    RaiseFilesChanged(files);
                    return;
                }
                string text;
                if (!TryReadText(out text))
                    return;
                _lastObserved = text;
                RaiseTextChanged(text);
            });
        }

        /// <summary>
        /// The marker is armed before writing because the write itself produces a change
        /// notification that ClipboardChanged must recognise. On failure the marker is cleared so
        /// that the next real local change is not swallowed.
        /// </summary>
        public void ApplyRemoteFiles(string[] paths)
        {
            if (paths == null || paths.Length == 0)
                return;
            RunOnClipboardThread(() =>
            {
                string signature = FileSignature(paths);
                _ignoredRemoteFiles = signature;
                _hasIgnoredRemoteFiles = true;
                if (!TryWriteFiles(paths))
                {
                    _ignoredRemoteFiles = null;
                    _hasIgnoredRemoteFiles = false;
                    AppLog.Info("Windows 클립보드에 원격 파일을 기록하지 못했습니다.");
                    return;
                }
                // Clearing the text record makes a later return to earlier text count as a change.
                _lastObservedFiles = signature;
                _lastObserved = null;
            });
        }

        public void ApplyRemoteText(string text)
        {
            // Oversized text is dropped before queuing; empty text is accepted and clears the
            // clipboard.
            if (text == null || Encoding.UTF8.GetByteCount(text) > MaxUtf8Bytes)
                return;
            RunOnClipboardThread(() =>
            {
                _ignoredRemoteText = text;
                _hasIgnoredRemoteText = true;
                if (!TryWriteText(text))
                {
                    _ignoredRemoteText = null;
                    _hasIgnoredRemoteText = false;
                    AppLog.Info("Windows 클립보드에 원격 텍스트를 기록하지 못했습니다.");
                    return;
                }
                _lastObserved = text;
            });
        }

        /// <summary>
        /// Runs on the clipboard thread for every update message. Example: after
        /// ApplyRemoteText("hi"), the next notification reads "hi", matches the marker, disarms it
        /// and records "hi" as last observed, so nothing is raised.
        /// </summary>
        private void ClipboardChanged()
        {
            string[] files;
            if (TryReadFiles(out files))
            {
                string signature = FileSignature(files);
                // The marker is one-shot: the first file notification after a remote write disarms
                // it whether or not it matches.
                if (_hasIgnoredRemoteFiles)
                {
                    bool own = string.Equals(signature, _ignoredRemoteFiles,
                        StringComparison.OrdinalIgnoreCase);
                    _ignoredRemoteFiles = null;
                    _hasIgnoredRemoteFiles = false;
                    if (own)
                    {
                        _lastObservedFiles = signature;
                        return;
                    }
                }
                if (string.Equals(signature, _lastObservedFiles, StringComparison.OrdinalIgnoreCase))
                    return;
                _lastObservedFiles = signature;
                _lastObserved = null;
                RaiseFilesChanged(files);
                return;
            }
            // The clipboard no longer holds files, so the file state resets and copying the same
            // files again later will be reported.
            _lastObservedFiles = null;
            _ignoredRemoteFiles = null;
            _hasIgnoredRemoteFiles = false;

            string text;
            if (!TryReadText(out text))
            {
                // There are neither files nor readable text (other formats, text over the limit,
                // or a clipboard still locked), so all text state resets.
                _lastObserved = null;
                _ignoredRemoteText = null;
                _hasIgnoredRemoteText = false;
                return;
            }
            if (_hasIgnoredRemoteText)
            {
                bool own = string.Equals(text, _ignoredRemoteText, StringComparison.Ordinal);
                _ignoredRemoteText = null;
                _hasIgnoredRemoteText = false;
                if (own)
                {
                    _lastObserved = text;
                    return;
                }
            }
            if (string.Equals(text, _lastObserved, StringComparison.Ordinal))
                return;
            _lastObserved = text;
            RaiseTextChanged(text);
        }

        private void RaiseTextChanged(string text)
        {
            var changed = TextChanged;
            if (changed != null)
                changed(text);
        }

        private void RaiseFilesChanged(string[] paths)
        {
            var changed = FilesChanged;
            if (changed != null)
                changed(paths);
        }

        /// <summary>
        /// Queues the action rather than running it, so it returns at once. Actions are silently
        /// dropped after Dispose, before the window exists, or when the window closes during
        /// queuing.
        /// </summary>
        private void RunOnClipboardThread(Action action)
        {
            if (_disposed)
                return;
            ClipboardWindow window = _window;
            if (window == null || window.IsDisposed || !window.IsHandleCreated)
                return;
            try
            {
                window.BeginInvoke(action);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The clipboard can be held open by another process, so ExternalException leads to up to 8
        /// attempts with 25 ms sleeps, about 200 ms in total, before giving up.
        /// ThreadStateException, thrown off an STA thread, fails at once.
        /// </summary>
        private static bool TryReadText(out string text)
        {
            text = null;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (!Clipboard.ContainsText(TextDataFormat.UnicodeText))
                        return false;
                    string value = Clipboard.GetText(TextDataFormat.UnicodeText);
                    // Text over the limit is treated as absent rather than truncated.
                    if (Encoding.UTF8.GetByteCount(value) > MaxUtf8Bytes)
                        return false;
                    text = value;
                    return true;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(25);
                }
                catch (ThreadStateException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps at most 100 entries that still exist on disk, as full paths. A list with none
        /// existing counts as no files, so ClipboardChanged falls through to text.
        /// </summary>
        private static bool TryReadFiles(out string[] paths)
        {
            paths = null;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (!Clipboard.ContainsFileDropList())
                        return false;
                    var dropped = Clipboard.GetFileDropList();
                    var existing = new List<string>();
                    foreach (string source in dropped)
                    {
                        if (existing.Count >= MaxClipboardPaths)
                            break;
                        if (string.IsNullOrWhiteSpace(source))
                            continue;
                        if (File.Exists(source) || Directory.Exists(source))
                            existing.Add(Path.GetFullPath(source));
                    }
                    if (existing.Count == 0)
                        return false;
                    paths = existing.ToArray();
                    return true;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(25);
                }
                catch (ThreadStateException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Produces an order-sensitive, case-folded key for comparing lists: "c:\Temp\" and
        /// "C:\TEMP" both give "C:\TEMP", and entries are joined with newlines.
        /// </summary>
        private static string FileSignature(IEnumerable<string> paths)
        {
            return string.Join("\n", paths.Select(path =>
                Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()).ToArray());
        }

        /// <summary>
        /// Empty text clears the clipboard instead of setting an empty string; locked-clipboard
        /// retries work as in TryReadText.
        /// </summary>
        private static bool TryWriteText(string text)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    if (text.Length == 0)
                        Clipboard.Clear();
                    else
                        Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    return true;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(25);
                }
                catch (ThreadStateException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Paths that no longer exist are dropped, and if none remain it fails without retrying.
        /// </summary>
        private static bool TryWriteFiles(IEnumerable<string> paths)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    var collection = new System.Collections.Specialized.StringCollection();
                    foreach (string path in paths)
                    {
                        if (File.Exists(path) || Directory.Exists(path))
                            collection.Add(Path.GetFullPath(path));
                    }
                    if (collection.Count == 0)
                        return false;
                    Clipboard.SetFileDropList(collection);
                    return true;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(25);
                }
                catch (ThreadStateException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets _disposed first so that no more actions are queued. Closing the form ends
        /// Application.Run, which destroys the handle and unregisters the listener. The join is
        /// skipped on the clipboard thread, which cannot wait for its own end, and is capped at
        /// 1200 ms elsewhere.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            ClipboardWindow window = _window;
            if (window != null && !window.IsDisposed && window.IsHandleCreated)
            {
                try { window.BeginInvoke(new Action(() => window.Close())); }
                catch { }
            }
            if (Thread.CurrentThread != _thread)
                _thread.Join(1200);
            _ready.Dispose();
        }

        /// <summary>
        /// A never-visible form that exists only to receive clipboard update messages: off-screen,
        /// 1×1, fully transparent and kept out of the taskbar.
        /// </summary>
        private sealed class ClipboardWindow : Form
        {
            private readonly ClipboardSyncAgent _owner;
            private bool _listening;

            public ClipboardWindow(ClipboardSyncAgent owner)
            {
                _owner = owner;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Location = new System.Drawing.Point(-32000, -32000);
                Size = new System.Drawing.Size(1, 1);
                Opacity = 0;
            }

            /// <summary>
            /// Ignores every request to show, so Application.Run keeps the form hidden.
            /// </summary>
            protected override void SetVisibleCore(bool value)
            {
                base.SetVisibleCore(false);
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // Registration is tied to the handle, so a recreated handle registers again. The
                // result goes to the owner, which releases the waiting constructor.
                _listening = AddClipboardFormatListener(Handle);
                _owner.WindowReady(this, _listening);
            }

            protected override void OnHandleDestroyed(EventArgs e)
            {
                // Unregisters while Handle is still valid, before the base destroys it.
                if (_listening)
                {
                    RemoveClipboardFormatListener(Handle);
                    _listening = false;
                }
                base.OnHandleDestroyed(e);
            }

            protected override void WndProc(ref Message m)
            {
                // The message is still passed on to the base procedure after it is handled.
                if (m.Msg == ClipboardUpdateMessage)
                    _owner.ClipboardChanged();
                base.WndProc(ref m);
            }
        }
    }
}
