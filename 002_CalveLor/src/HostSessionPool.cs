/*
 * Builds three HostSession slots on one relay room and passes their events on. Sessions call back
 * Join, Ready and Leave, which keep a locked list of joined sessions. Ready and Leave rebuild the
 * participant list from joined sessions whose IsReady is set, send each viewer its own copy, and
 * raise a status summary. File sends go to the first ready session with CanControl; a file-picker
 * request passes on the session that asked. Start must be called after construction, and Dispose
 * disposes every slot once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalveLor {
    internal sealed class HostSessionPool : IDisposable {
        /// <summary>
        /// The slots are created only in the constructor, so this caps how many viewers can connect
        /// at once.
        /// </summary>
        private const int MaximumSessions = 3;
        private readonly object _lock = new object();
        private readonly List<HostSession> _slots = new List<HostSession>();
        /// <summary>
        /// Join order here sets participant numbering and which controller is chosen. It is guarded
        /// by _lock.
        /// </summary>
        private readonly List<HostSession> _active = new List<HostSession>();
        private bool _disposed;

        public event Action<string> StatusChanged;
        public event Action<bool, string> ConnectionChanged;
        public event Action<List<SessionParticipant>> ParticipantsChanged;
        public event Action<HostSession> FilePickerRequested;
        public event Action<string> FileReceived;
        public event Action UpdateRequested;
        public event Action RebootRequested;

        public HostSessionPool(string relayHost, int relayPort, string roomId, string password, string deviceToken) {
            for (int i = 0; i < MaximumSessions; i++) {
                var session = new HostSession(relayHost, relayPort, roomId, password, deviceToken, this, i);
                session.StatusChanged += RaiseStatus;
                // Each closure captures its own session. On connect, the peer text gets a suffix
                // chosen by CanControl at that moment. On disconnect, peer passes unchanged.
                session.ConnectionChanged += (connected, peer) => { var h = ConnectionChanged; if (h != null) h(connected, connected ? (peer + (session.CanControl ? " · 제어 가능" : " · 보기 전용")) : peer); };
                // Picker requests from sessions without CanControl are dropped; the others name the
                // requesting session, which the picked file and any status go back to.
                session.FilePickerRequested += () => { if (!session.CanControl) return; var h = FilePickerRequested; if (h != null) h(session); };
                session.FileReceived += path => { var h = FileReceived; if (h != null) h(path); };
                _slots.Add(session);
            }
        }

        public void Start() { foreach (var session in _slots) session.Start(); }
        internal void NotifyUpdateRequested() { var h = UpdateRequested; if (h != null) h(); }
        internal void NotifyRebootRequested() { var h = RebootRequested; if (h != null) h(); }

        internal bool Join(HostSession session, string peerName) {
            lock (_lock) {
                // The Contains check makes repeated joins harmless. The method always returns
                // true.
                if (!_active.Contains(session)) _active.Add(session);
                return true;
            }
        }

        internal void Ready(HostSession session) {
            // Nothing changes here; the broadcast relies on the session's IsReady already being
            // true.
            BroadcastParticipants();
            RaiseStatus(DescribeConnections());
        }

        internal void Leave(HostSession session) {
            // The lock is released before broadcasting, which takes its own snapshot.
            lock (_lock) { _active.Remove(session); }
            BroadcastParticipants();
            RaiseStatus(DescribeConnections());
        }

        private string DescribeConnections() {
            lock (_lock) {
                int ready = 0;
                foreach (var session in _active) if (session.IsReady) ready++;
                return ready == 0 ? "온라인 · 최대 3명 접속 가능" : "원격 접속 " + ready + "명 · 접속자 모두 제어 가능";
            }
        }

        private void BroadcastParticipants() {
            List<HostSession> ready;
            // The snapshot is taken under the lock, so sends and events run without it.
            lock (_lock) { ready = new List<HostSession>(); foreach (var session in _active) if (session.IsReady) ready.Add(session); }
            foreach (var target in ready) {
                var list = new List<SessionParticipant>();
                for (int i = 0; i < ready.Count; i++) {
                    var session = ready[i];
                    // Viewers are numbered by snapshot position. With ready A then B, B receives
                    // A(1, not self) and B(2, self). Sends are not awaited.
                    list.Add(new SessionParticipant(i + 1, session.PeerName, session.CanControl, object.ReferenceEquals(session, target)));
                }
                NetUtil.Ignore(target.SendParticipantsAsync(list));
            }
            // The host's copy marks no participant as self.
            var all = new List<SessionParticipant>();
            for (int i = 0; i < ready.Count; i++) {
                var session = ready[i];
                all.Add(new SessionParticipant(i + 1, session.PeerName, session.CanControl, false));
            }
            var h = ParticipantsChanged;
            if (h != null) h(all);
        }

        private HostSession ControllingSession() {
            lock (_lock) {
                // Returns the first match in join order. If none match, it throws, so
                // SendFileAsync and SendFilePickerStatusAsync throw InvalidOperationException.
                foreach (var session in _active) if (session.IsReady && session.CanControl) return session;
            }
            throw new InvalidOperationException("제어 가능한 원격 연결이 없습니다.");
        }

        public Task SendFileAsync(string path) { return ControllingSession().SendFileAsync(path); }
        public Task SendFilePickerStatusAsync(string status) { return ControllingSession().SendFilePickerStatusAsync(status); }

        private void RaiseStatus(string status) { var h = StatusChanged; if (h != null) h(status); }

        public void Dispose() {
            // Repeat calls do nothing.
            if (_disposed) return;
            _disposed = true;
            foreach (var session in _slots) session.Dispose();
        }
    }
}
