/*
 * Holds the main window's state as fields. Controls, timers and the tray icon are readonly, so
 * each is assigned once during construction and stays for the form's lifetime. Plain flags, the
 * local configuration, the sessions and the device and participant lists are mutable and can
 * change after construction. Open remote viewing windows are looked up by string key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Automation;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed partial class AdminMainForm : Form
    {
        /// <summary>
        /// Both readonly flags are fixed when the form is constructed and cannot change afterwards.
        /// </summary>
        private readonly bool _startedAutomatically;
        private readonly bool _showUpdateCompletedNotice;
        private DeviceConfig _localConfig;
        private readonly Label _deviceIdCaption;
        private readonly Label _deviceId;
        private readonly Label _agentStatus;
        private readonly FlowLayoutPanel _connectionList;
        private readonly TextBox _deviceName;
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly Button _passwordReveal;
        private readonly Button _login;
        private readonly Button _register;
        private readonly Button _refresh;
        private readonly Button _connect;
        private readonly Button _directConnect;
        private readonly Button _logout;
        private readonly Button _settings;
        private readonly Label _adminStatus;
        private readonly Label _selectionStatus;
        private readonly Label _lastRefresh;
        private readonly TextBox _deviceSearch;
        private readonly Button _clearSearch;
        private readonly ListView _devices;
        private readonly PictureBox _brandLogo;
        private readonly Label _title;
        private readonly Label _subtitle;
        private readonly Label _localTitle;
        private readonly Label _deviceNameCaption;
        private readonly Label _devicesTitle;
        private readonly Label _searchCaption;
        private readonly Label _footer;
        private readonly NotifyIcon _tray;
        /// <summary>
        /// With only System.Windows.Forms imported, Timer is the Windows Forms timer, so its Tick
        /// event is raised on the UI thread.
        /// </summary>
        private readonly Timer _refreshTimer;
        private readonly Timer _updateTimer;
        /// <summary>
        /// Unlike the two timers above, this one is not readonly, so it can be created or replaced
        /// after construction.
        /// </summary>
        private Timer _replacementTimer;
        private readonly Panel _localPanel;
        private readonly Panel _loginPanel;
        private readonly Panel _devicePanel;
        private readonly ImageList _rowHeightImages;
        private HostSessionPool _hostSession;
        private AdminSession _adminSession;
        /// <summary>
        /// These flags start false and can be set at any time after construction.
        /// </summary>
        private bool _reallyExit;
        private bool _refreshing;
        private string _localRole;
        private bool _remoteFilePickerOpen;
        private bool _updateCheckRunning;
        private bool _replacementStarting;
        private bool _backgroundMode;
        private bool _applyingResponsiveLayout;
        private int _forcedDpiForTest;
        private Size _forcedWorkingSizeForTest;
        /// <summary>
        /// Both lists start empty rather than null, but they are not readonly and can be replaced
        /// with new lists.
        /// </summary>
        private List<ManagedDevice> _allDevices = new List<ManagedDevice>();
        private List<SessionParticipant> _localParticipants = new List<SessionParticipant>();
        private readonly RemoteTargetConnectionGate _remoteTargetGate = new RemoteTargetConnectionGate();
        /// <summary>
        /// The key comparison is ordinal and ignores case, so "ABC" and "abc" map to the same
        /// entry. The dictionary therefore holds at most one window per key, whatever its casing.
        /// </summary>
        private readonly Dictionary<string, RemoteViewForm> _remoteWindows = new Dictionary<string, RemoteViewForm>(StringComparer.OrdinalIgnoreCase);
    }
}
