/*
 * Positions and sizes every control of the admin window from the current DPI, switching between a
 * wide layout and a compact stacked one, and sizes the window itself to fit the monitor's working
 * area. The DPI and working-area lookups can be overridden by the `_forcedDpiForTest` and
 * `_forcedWorkingSizeForTest` fields, which the self-tests and preview captures set before driving
 * the same bounds, layout and column routines the live window uses. The form also resets its state
 * on logout and hides to the tray instead of closing. Version switching and updates pass through
 * `BeginReplacement`, which sets `_reallyExit` so that the later `Close` is not turned back into a
 * hide by `OnClosing`.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CalveLor
{
sealed partial class AdminMainForm : Form
{
    void ApplyResponsiveLayout()
    {
        // Returns early before the panels exist and while the client area is zero-sized, as when
        // minimized. The flag makes a nested call return at once if changing bounds raises events
        // that lead back here.
        if (_applyingResponsiveLayout || _localPanel == null || _devicePanel == null || _footer == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        _applyingResponsiveLayout = true;
        SuspendLayout();
        _localPanel.SuspendLayout();
        _devicePanel.SuspendLayout();
        try
        {
        // Every pixel value below is a 96-DPI design value passed through `S`. Coordinates in the
        // comments are in those unscaled units.
        var dpi = GetLayoutDpi();
        bool compact = UseCompactLayout(dpi);
        Func<int,int> S = value => UiDpi.Scale(value,dpi);
        // Child locations are relative to the scrolled display area, so the scroll position is
        // reset first to keep these coordinates absolute.
        AutoScrollPosition=Point.Empty;
        if(!compact)
        {
            _brandLogo.Location=new Point(S(28),S(12));_brandLogo.Size=new Size(S(104),S(57));
            _title.Location=new Point(S(146),S(17));_subtitle.Location=new Point(S(148),S(49));
            _adminStatus.Location=new Point(ClientSize.Width-S(405),S(32));_adminStatus.Size=new Size(S(205),S(34));
            _logout.Location=new Point(ClientSize.Width-S(142),S(28));_logout.Size=new Size(S(114),S(38));
            _localPanel.Location=new Point(S(28),S(92));
            // The panel fills the width minus 28-unit side margins but never drops below 620. A
            // client 1000 wide gives 944, and anything under 676 leaves the 620 floor wider than
            // the window, which then scrolls.
            _localPanel.Size=new Size(Math.Max(S(620),ClientSize.Width-S(56)),S(174));
            _localTitle.Location=new Point(S(20),S(14));_deviceNameCaption.Location=new Point(S(20),S(56));
            _deviceName.Location=new Point(S(105),S(49));_deviceName.Width=S(270);_deviceIdCaption.Location=new Point(S(405),S(56));
            _deviceId.Location=new Point(S(515),S(45));_deviceId.Size=new Size(S(160),S(36));
            // Right-aligned children read the panel's `ClientSize`, so each panel must be sized
            // before its children are placed.
            _register.Location=new Point(_localPanel.ClientSize.Width-S(160),S(44));_register.Size=new Size(S(135),S(38));
            _agentStatus.Location=new Point(S(20),S(103));_agentStatus.Size=new Size(Math.Max(S(300),_localPanel.ClientSize.Width-S(254)),S(24));
            _connectionList.Location=new Point(S(20),S(130));_connectionList.Size=new Size(Math.Max(S(300),_localPanel.ClientSize.Width-S(40)),S(30));
            _devicePanel.Location=new Point(S(28),S(282));
            // The device panel takes the height left below the local panel. At a client height of
            // 720 that is 720-336=384, and it is never less than 320.
            _devicePanel.Size=new Size(Math.Max(S(620),ClientSize.Width-S(56)),Math.Max(S(320),ClientSize.Height-S(336)));
            _devicesTitle.Location=new Point(S(20),S(14));
            // Placed after the title because it starts at `_devicesTitle.Right`.
            _lastRefresh.Location=new Point(_devicesTitle.Right+S(18),S(14));_lastRefresh.Size=new Size(S(230),S(26));
            _selectionStatus.Location=new Point(S(20),S(49));_selectionStatus.Size=new Size(S(320),S(26));
            _directConnect.Location=new Point(_devicePanel.ClientSize.Width-S(450),S(32));_directConnect.Size=new Size(S(162),S(38));
            _refresh.Location=new Point(_devicePanel.ClientSize.Width-S(276),S(32));_refresh.Size=new Size(S(112),S(38));
            _connect.Location=new Point(_devicePanel.ClientSize.Width-S(152),S(32));_connect.Size=new Size(S(132),S(38));
            _searchCaption.Location=new Point(S(20),S(91));
            // The clear button is placed before the search box because the box's width is measured
            // back from `_clearSearch.Left`.
            _clearSearch.Location=new Point(_devicePanel.ClientSize.Width-S(112),S(81));
            _clearSearch.Size=new Size(S(92),S(31));
            _deviceSearch.Location=new Point(S(82),S(82));
            _deviceSearch.Width=Math.Max(S(180),_clearSearch.Left-S(94));
            _devices.Location=new Point(S(20),S(122));
            _devices.Size=new Size(Math.Max(S(300),_devicePanel.ClientSize.Width-S(40)),
                                   Math.Max(S(120),_devicePanel.ClientSize.Height-S(142)));
        }
        else
        {
            // The compact branch stacks name, ID and status vertically in a taller local panel and
            // moves the action buttons onto their own row.
            int margin=S(14);
            _brandLogo.Location=new Point(margin,S(9));_brandLogo.Size=new Size(S(88),S(49));
            _title.Location=new Point(S(112),S(14));_subtitle.Location=new Point(S(114),S(45));
            // `Math.Max` keeps the logout button at least 430 units from the left, so on a narrow
            // window it can extend past the right edge rather than overlap the title.
            _logout.Location=new Point(Math.Max(S(430),ClientSize.Width-S(126)),S(20));_logout.Size=new Size(S(110),S(38));
            _adminStatus.Location=new Point(Math.Max(S(260),_logout.Left-S(212)),S(27));
            _adminStatus.Size=new Size(Math.Max(S(140),_logout.Left-S(12)-_adminStatus.Left),S(30));
            _localPanel.Location=new Point(margin,S(78));_localPanel.Size=new Size(Math.Max(S(560),ClientSize.Width-margin*2),S(214));
            _localTitle.Location=new Point(S(16),S(12));
            _deviceNameCaption.Location=new Point(S(16),S(55));_deviceName.Location=new Point(S(95),S(48));
            _deviceName.Width=Math.Max(S(250),_localPanel.ClientSize.Width-S(111));
            _deviceIdCaption.Location=new Point(S(16),S(101));_deviceId.Location=new Point(S(95),S(90));
            _deviceId.Size=new Size(S(150),S(36));
            _register.Location=new Point(_localPanel.ClientSize.Width-S(136),S(89));_register.Size=new Size(S(120),S(38));
            _agentStatus.Location=new Point(S(16),S(143));
            _agentStatus.Size=new Size(Math.Max(S(280),_localPanel.ClientSize.Width-S(32)),S(24));
            _connectionList.Location=new Point(S(16),S(171));
            _connectionList.Size=new Size(Math.Max(S(280),_localPanel.ClientSize.Width-S(32)),S(29));
            // The device panel starts at 306 and leaves 52 at the bottom for the footer. At a
            // client height of 720, `available` is 720-306-52=362, with a floor of 300.
            int devicesTop=S(306),bottomMargin=S(52),compactTitleY=S(12);
            int available=Math.Max(S(300),ClientSize.Height-devicesTop-bottomMargin);
            _devicePanel.Location=new Point(margin,devicesTop);
            _devicePanel.Size=new Size(Math.Max(S(560),ClientSize.Width-margin*2),available);
            _devicesTitle.Location=new Point(S(16),compactTitleY);
            _lastRefresh.Location=new Point(_devicesTitle.Right+S(14),compactTitleY);
            _lastRefresh.Size=new Size(Math.Max(S(150),_devicePanel.ClientSize.Width-_lastRefresh.Left-S(16)),S(26));
            _selectionStatus.Location=new Point(S(16),S(42));_selectionStatus.Size=new Size(Math.Max(S(260),_devicePanel.ClientSize.Width-S(32)),S(24));
            _directConnect.Location=new Point(S(16),S(68));_directConnect.Size=new Size(S(162),S(38));
            _connect.Location=new Point(_devicePanel.ClientSize.Width-S(148),S(68));_connect.Size=new Size(S(132),S(38));
            // Laid out from `_connect.Left`, so `_connect` must be positioned first.
            _refresh.Location=new Point(_connect.Left-S(124),S(68));_refresh.Size=new Size(S(112),S(38));
            _searchCaption.Location=new Point(S(16),S(126));
            _clearSearch.Location=new Point(_devicePanel.ClientSize.Width-S(108),S(116));
            _clearSearch.Size=new Size(S(92),S(31));
            _deviceSearch.Location=new Point(S(75),S(117));
            _deviceSearch.Width=Math.Max(S(180),_clearSearch.Left-S(87));
            _devices.Location=new Point(S(16),S(157));
            _devices.Size=new Size(Math.Max(S(300),_devicePanel.ClientSize.Width-S(32)),Math.Max(S(100),_devicePanel.ClientSize.Height-S(166)));
        }
        // The footer and settings button are pinned to the bottom corners in both layouts.
        _footer.Location=new Point(S(18),ClientSize.Height-S(36));
        _footer.Size=new Size(Math.Max(S(260),ClientSize.Width-S(74)),S(24));
        _settings.Location=new Point(ClientSize.Width-S(44),ClientSize.Height-S(40));_settings.Size=new Size(S(28),S(28));
        // Columns are resized last because they depend on the `_devices` width just set.
        LayoutDeviceColumns();
        }
        finally
        {
            // Layout resumes in the reverse order of suspension. The guard flag is cleared in
            // `finally` so an exception cannot leave later layout calls permanently blocked.
            _devicePanel.ResumeLayout(true);
            _localPanel.ResumeLayout(true);
            ResumeLayout(true);
            _applyingResponsiveLayout=false;
        }
    }

    void Logout()
    {
        // Returns the window to its pre-login state: remote views closed, periodic refresh
        // stopped, session and saved credential dropped, and the list and its actions emptied and
        // disabled.
        SetLoginPasswordRevealed(false);
        CloseRemoteWindows();
        // Stopped so no further refresh ticks run once `_adminSession` is cleared.
        _refreshTimer.Stop();
        _adminSession = null;
        SavedAdminCredential.Clear();
        _password.Clear();
        _deviceSearch.Clear();
        _deviceSearch.Enabled=false; _clearSearch.Enabled=false;
        _allDevices.Clear();
        _devices.Items.Clear();
        _refresh.Enabled = false; _connect.Enabled = false; _directConnect.Enabled = false; _directConnect.Visible=false; _register.Enabled = false;
        _settings.Visible = false;
        _selectionStatus.Text = "PC를 선택하세요";
        _lastRefresh.Text = "마지막 확인: -";
        ShowLoginView();
    }

    void CloseRemoteWindows()
    {
        // Only owned `RemoteViewForm` windows are closed; any other owned forms stay open.
        foreach (Form child in OwnedForms)
            if (child is RemoteViewForm) child.Close();
    }

    void ShowFromTray()
    {
        // Reverses the hide done by `OnClosing`. Bounds are recomputed because the monitor, and so
        // the DPI, may have changed while hidden.
        _backgroundMode = false;
        Opacity = 1; ShowInTaskbar = true; Show();
        int dpi = GetLayoutDpi();
        ApplyDpiWindowBounds(dpi); ApplyHighDpiWindow(dpi); Activate();
        // Deferred with `BeginInvoke` so the layout runs after the show and resize messages
        // already queued.
        BeginInvoke((MethodInvoker)ApplyResponsiveLayout);
    }

    internal bool RunLayoutSelfTest()
    {
        // The reveal toggle must flip `UseSystemPasswordChar` off and back on; the test password
        // is cleared before switching views.
        ShowLoginView();
        _password.Text = "password-reveal-test";
        bool revealToggleOk=_password.UseSystemPasswordChar;
        SetLoginPasswordRevealed(true);
        revealToggleOk=revealToggleOk && !_password.UseSystemPasswordChar;
        SetLoginPasswordRevealed(false);
        revealToggleOk=revealToggleOk && _password.UseSystemPasswordChar;
        _password.Clear();
        ShowManagementView();
        // Forces pending layout on the form and both panels so the bounds checked below are final.
        PerformLayout(); _localPanel.PerformLayout(); _devicePanel.PerformLayout();
        // Each control must lie inside its panel, and the search row must sit between the button
        // row and the list. The list must show at least seven rows plus 24 scaled units of header
        // space. A query mixing a lowercase name fragment and an ID fragment must match the sample
        // device, and an unrelated word must not.
        bool ok = revealToggleOk &&
                  _loginPanel.ClientRectangle.Contains(_password.Bounds) &&
                  _loginPanel.ClientRectangle.Contains(_passwordReveal.Bounds) &&
                  !_password.Bounds.IntersectsWith(_passwordReveal.Bounds) &&
                  _localPanel.ClientRectangle.Contains(_register.Bounds) &&
                  _localPanel.ClientRectangle.Contains(_deviceId.Bounds) &&
                  _localPanel.ClientRectangle.Contains(_connectionList.Bounds) &&
                  _connectionList.Controls.Count>0 && _connectionList.Top>=_agentStatus.Bottom &&
                  !_deviceIdCaption.Bounds.IntersectsWith(_deviceId.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_refresh.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_connect.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_directConnect.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_deviceSearch.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_clearSearch.Bounds) &&
                  !_deviceSearch.Bounds.IntersectsWith(_clearSearch.Bounds) &&
                  _deviceSearch.Top>_refresh.Bottom && _clearSearch.Top>_connect.Bottom &&
                  _deviceSearch.Bottom<_devices.Top && _clearSearch.Bottom<_devices.Top &&
                  _devicePanel.ClientRectangle.Contains(_selectionStatus.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_lastRefresh.Bounds) &&
                  _devicePanel.ClientRectangle.Contains(_devices.Bounds) &&
                  _devices.ClientSize.Height>=_rowHeightImages.ImageSize.Height*7+UiDpi.Scale(24,GetLayoutDpi()) &&
                  MatchesDeviceSearch(new ManagedDevice{Name="Melvaro_CCTV",Id="434134427",Online=true,Enabled=true},"cctv 4341") &&
                  !MatchesDeviceSearch(new ManagedDevice{Name="Melvaro_CCTV",Id="434134427",Online=true,Enabled=true},"ORION");
        // The tray icon is disposed because the form is not used after the test.
        _tray.Visible = false; _tray.Dispose();
        return ok;
    }

    internal bool RunHighDpiLayoutSelfTest()
    {
        // Exercise the high-DPI path with an actual 4K monitor working area
        // (3840 x 2040 px) and 300% Windows display scaling.  The initial
        // window must therefore become maximized rather than requesting an
        // impossible 2940 x 2160 px frame.
        _forcedDpiForTest=288;
        // With these overrides set, `GetLayoutDpi` and `ApplyDpiWindowBounds` use the simulated
        // monitor rather than the real one.
        _forcedWorkingSizeForTest=new Size(3840,2040);
        bool requestedMaximized;
        Size initial=CalculateInitialClientSize(288,new Size(3840,2040),out requestedMaximized);
        if(!requestedMaximized || initial!=new Size(3840,2040)) return false;
        // At 192 DPI the 980 x 720 minimum doubles to 1960 x 1440, which fits under 2040 minus the
        // margin, so no maximize is expected.
        initial=CalculateInitialClientSize(192,new Size(3840,2040),out requestedMaximized);
        if(requestedMaximized || initial!=new Size(1960,1440)) return false;
        // Scales the existing controls by 3, then runs the same bounds, layout, row-height and
        // column steps in the order the live window needs. Bounds come first because layout reads
        // `ClientSize`.
        Scale(new SizeF(3F,3F));
        ApplyDpiWindowBounds(288);
        ApplyResponsiveLayout();
        ApplyDeviceListDpiMetrics(288);
        LayoutDeviceColumns();
        ApplyHighDpiWindow(288);
        // `AutoScrollMinSize.Width` must stay 0 so the high-DPI window scrolls only vertically.
        // The ordinary layout checks then run on the scaled form.
        return AutoScrollMinSize.Width==0 && RunLayoutSelfTest();
    }

    internal bool CaptureHighDpiLayoutPreview(string path)
    {
        // Preview the layout at 150% scaling on a 1920 x 1020 working area.
        _forcedDpiForTest=144;
        _forcedWorkingSizeForTest=new Size(1920,1020);
        // Scales the controls by 1.5 to match 144 DPI before applying the forced bounds and
        // layout.
        Scale(new SizeF(1.5F,1.5F));
        ApplyDpiWindowBounds(144);
        ApplyResponsiveLayout();
        ApplyDeviceListDpiMetrics(144);
        LayoutDeviceColumns();
        ApplyHighDpiWindow(144);
        return CaptureLayoutPreview(path);
    }

    void ApplyHighDpiWindow(int dpi)
    {
        // From 120 DPI upward a minimum scroll height of 640 scaled units is set, so a short
        // window gets a vertical scrollbar instead of clipping. Width 0 means no horizontal
        // scrolling is requested.
        AutoScrollMinSize=dpi<120 ? Size.Empty : new Size(0,UiDpi.Scale(640,dpi));
    }

    void ApplyDpiWindowBounds(int dpi)
    {
        Rectangle workingArea=_forcedWorkingSizeForTest.IsEmpty ? Screen.FromControl(this).WorkingArea :
            new Rectangle(Point.Empty,_forcedWorkingSizeForTest);
        bool maximize;
        Size desired=CalculateInitialClientSize(dpi,workingArea.Size,out maximize);
        // Frame and border size is taken from the current window, so `MinimumSize`, which applies
        // to the whole window, allows a 620 x 620 client area. It is clamped to the working area.
        int chromeWidth=Math.Max(0,Width-ClientSize.Width);
        int chromeHeight=Math.Max(0,Height-ClientSize.Height);
        MinimumSize=new Size(Math.Min(workingArea.Width,UiDpi.Scale(620,dpi)+chromeWidth),
                             Math.Min(workingArea.Height,UiDpi.Scale(620,dpi)+chromeHeight));
        if(maximize)
        {
            // Under a forced working area the real window is not maximized, since that would use
            // the actual screen. The client is set to the simulated size at the origin instead.
            if(!_forcedWorkingSizeForTest.IsEmpty)
            {
                WindowState=FormWindowState.Normal;
                ClientSize=desired;
                Location=new Point(0,0);
            }
            else WindowState=FormWindowState.Maximized;
        }
        else
        {
            WindowState=FormWindowState.Normal;
            ClientSize=desired;
            // Centers the window in the working area. `Math.Max` keeps the top-left corner on
            // screen when the window is larger than the area.
            int left=workingArea.Left+Math.Max(0,(workingArea.Width-Width)/2);
            int top=workingArea.Top+Math.Max(0,(workingArea.Height-Height)/2);
            Location=new Point(left,top);
        }
    }

    int GetLayoutDpi()
    {
        // A positive test override replaces the DPI reported by `UiDpi.GetDpi`.
        return _forcedDpiForTest<=0 ? UiDpi.GetDpi(this) : _forcedDpiForTest;
    }

    Size GetLayoutWorkingSize()
    {
        return _forcedWorkingSizeForTest.IsEmpty
            ? Screen.FromControl(this).WorkingArea.Size : _forcedWorkingSizeForTest;
    }

    static Size CalculateInitialClientSize(int dpi,Size workingSize,out bool maximize)
    {
        // DPI below 96 is treated as 96, so the minimum size never shrinks below the design size.
        int safeDpi=Math.Max(96,dpi);
        var minimum=new Size(UiDpi.Scale(980,safeDpi),UiDpi.Scale(720,safeDpi));
        int margin=UiDpi.Scale(48,safeDpi);
        // Maximizes when the scaled 980 x 720 minimum is wider than the area, or taller than the
        // area less a 48-unit margin. At 288 DPI the minimum is 2940 x 2160; 2160 exceeds
        // 2040-144, so the 3840 x 2040 working size itself is returned.
        maximize=minimum.Width>workingSize.Width || minimum.Height>Math.Max(1,workingSize.Height-margin);
        return maximize ? workingSize : minimum;
    }

    void ApplyDeviceListDpiMetrics(int forcedDpi=0)
    {
        int dpi=forcedDpi>0 ? forcedDpi : GetLayoutDpi();
        // Row height in the details view follows the height of the small image list. Here it is 30
        // scaled units, capped at 256, the largest image size an `ImageList` accepts.
        int rowHeight=Math.Min(256,UiDpi.Scale(30,dpi));
        // Skips the rebuild when the height is unchanged.
        if(_rowHeightImages.ImageSize.Height==rowHeight) return;
        // The list is detached while its images are replaced with a single blank 1-pixel-wide
        // bitmap of the new height, then reattached so rows use the new height.
        _devices.SmallImageList=null;
        _rowHeightImages.Images.Clear();
        _rowHeightImages.ImageSize=new Size(1,rowHeight);
        _rowHeightImages.Images.Add(new Bitmap(1,rowHeight));
        _devices.SmallImageList=_rowHeightImages;
    }

    void LayoutDeviceColumns()
    {
        // Only the expected five-column layout is resized.
        if(_devices.Columns.Count!=5) return;
        // Columns take 32%, 16%, 14% and 11% of the usable width, and the last column gets the
        // remainder. At usable 1000 that is 320, 160, 140, 110 and 270.
        int usable=Math.Max(400,_devices.ClientSize.Width-4);
        _devices.Columns[0].Width=Math.Max(145,usable*32/100);
        _devices.Columns[1].Width=Math.Max(90,usable*16/100);
        _devices.Columns[2].Width=Math.Max(78,usable*14/100);
        _devices.Columns[3].Width=Math.Max(70,usable*11/100);
        // At the 400 floor the minimums win: 145+90+78+70 leaves 17, so the last column takes its
        // 115 minimum. The columns then total more than the list width and scroll horizontally.
        _devices.Columns[4].Width=Math.Max(115,usable-_devices.Columns[0].Width-_devices.Columns[1].Width-
                                                 _devices.Columns[2].Width-_devices.Columns[3].Width);
    }

    internal bool CaptureLayoutPreview(string path)
    {
        ShowManagementView();
        // Fills the form with fixed sample data, with this PC listed in muted colors, so the saved
        // picture is repeatable.
        _localRole="manager"; ApplyRoleView(); _settings.Visible=true;
        _deviceName.Text="MELVARO-ORION";
        _deviceId.Text="366720669";
        _agentStatus.Text="● 온라인 · 원격 접속 대기 중";
        _agentStatus.ForeColor=UiTheme.Success;
        UpdateConnectionList(new List<SessionParticipant>{
            new SessionParticipant(1,"MELVARO-ORION",true,false),
            new SessionParticipant(2,"OFFICE-PC",true,false)});
        _adminStatus.Text="총 3대 · 온라인 3대";
        _selectionStatus.Text="ORION-LAB · 온라인"; _selectionStatus.ForeColor=UiTheme.Success;
        _lastRefresh.Text="마지막 확인: 21:30:00"; _lastRefresh.ForeColor=UiTheme.Success;
        _deviceSearch.Enabled=true;
        _devices.Items.Add(new ListViewItem(new[]{"ORION-LAB","142676636","온라인","v0.9.11","2026-10-14 21:30"}){ForeColor=UiTheme.Success});
        _devices.Items.Add(new ListViewItem(new[]{"MELVARO-ORION","366720669","이 PC","v0.9.11","2026-10-14 21:30"}){ForeColor=UiTheme.Muted,BackColor=UiTheme.SurfaceMuted});
        _devices.Items.Add(new ListViewItem(new[]{"Melvaro_CCTV","434134427","온라인","미확인","2026-10-14 21:29"}){ForeColor=UiTheme.Success});
        _devices.Items.Add(new ListViewItem(new[]{"JG14-S01-10.10.14.101","115456264","온라인","v0.9.66","2026-11-05 09:30"}){ForeColor=UiTheme.Success});
        _devices.Items.Add(new ListViewItem(new[]{"JG14-S02-10.10.14.102","508993796","온라인","v0.9.66","2026-11-05 09:30"}){ForeColor=UiTheme.Success});
        _devices.Items.Add(new ListViewItem(new[]{"JG14-S03-10.10.14.103","931243245","온라인","v0.9.66","2026-11-05 09:30"}){ForeColor=UiTheme.Success});
        _devices.Items.Add(new ListViewItem(new[]{"JG14-S04-10.10.14.104","256814984","온라인","v0.9.66","2026-11-05 09:30"}){ForeColor=UiTheme.Success});
        _connect.Enabled=true;
        // When a test DPI is forced, window bounds and layout are reapplied after the sample data
        // has changed the controls.
        if(_forcedDpiForTest>0)
        {
            ApplyDpiWindowBounds(_forcedDpiForTest);
            ApplyHighDpiWindow(_forcedDpiForTest);
            ApplyResponsiveLayout();
            PerformLayout(); _localPanel.PerformLayout(); _devicePanel.PerformLayout();
        }
        // The form is shown and pending messages are processed so it is painted before
        // `DrawToBitmap` captures the whole window, frame included.
        Show();Application.DoEvents();
        using(var bmp=new Bitmap(Width,Height))
        {
            DrawToBitmap(bmp,new Rectangle(Point.Empty,bmp.Size));
            bmp.Save(path,ImageFormat.Png);
        }
        // Hidden and tray icon disposed afterwards. Success means only that the PNG file now
        // exists.
        Hide(); _tray.Visible=false; _tray.Dispose();
        return File.Exists(path);
    }

    internal bool CaptureLoginPreview(string path)
    {
        // Lays out the login panel before showing so the capture reflects final positions.
        ShowLoginView(); LayoutLoginPanel(); Show(); Application.DoEvents();
        using(var bmp=new Bitmap(Width,Height))
        {
            DrawToBitmap(bmp,new Rectangle(Point.Empty,bmp.Size));
            bmp.Save(path,ImageFormat.Png);
        }
        Hide(); _tray.Visible=false; _tray.Dispose();
        return File.Exists(path);
    }

    bool IsThisComputer(ManagedDevice device)
    {
        // Matches the device to this PC by an exact, case-sensitive ID comparison. It is false
        // whenever the device or the local configuration is null.
        return device!=null && _localConfig!=null &&
               string.Equals(device.Id,_localConfig.DeviceId,StringComparison.Ordinal);
    }

    internal string HandleInstallRequest(string executablePath,string selectedVersion)
    {
        // Returns a status string instead of throwing: `ERROR|` plus a message, `CANCELLED` or
        // `UPDATING`. The disposed check comes before `Invoke`, which cannot marshal to a disposed
        // form.
        if(IsDisposed) return "ERROR|실행 중인 CalveLor가 종료되고 있습니다.";
        // Callers may be on another thread, so the call is re-run on the UI thread and its result
        // returned.
        if(InvokeRequired) return (string)Invoke(new Func<string>(()=>HandleInstallRequest(executablePath,selectedVersion)));
        try
        {
            // The selected build is staged before the window is restored and the user asked. The
            // dialog labels it newer, older or equal by comparing its version with the running
            // version written into the message.
            string source=AppUpdater.StageLocalRelease(executablePath,selectedVersion);
            ShowFromTray();
            var answer=MessageBox.Show(this,"현재 실행 중: CalveLor 0.9.89" +
                "\n선택한 파일: CalveLor " + selectedVersion + " (" + (VersionUtil.Compare(selectedVersion,ProtocolInfo.AppVersion)>0 ? "새 버전" : VersionUtil.Compare(selectedVersion,ProtocolInfo.AppVersion)<0 ? "이전 버전" : "동일 버전") + ")" +
                "\n\n" + source + "\n\n현재 프로그램을 종료하고 선택한 파일로 전환할까요?",
                "CalveLor 버전 전환",
                MessageBoxButtons.YesNo,MessageBoxIcon.Question);
            if(answer!=DialogResult.Yes) return "CANCELLED";
            BeginReplacement(source,false);
            return "UPDATING";
        }
        catch(Exception ex) { return "ERROR|선택한 CalveLor로 전환하지 못했습니다.\n" + ex.Message; }
    }

    async Task CheckForUpdatesAsync(bool userInitiated)
    {
        try
        {
            // A null release means no update is offered.
            var release=await AppUpdater.GetLatestReleaseAsync(ProtocolInfo.AppVersion);
            if(release!=null)
            {
                var answer=MessageBox.Show(this,
                    ProtocolInfo.AppName + " " + AppUpdater.NormalizeVersion(release.TagName) +
                    "가 출시되었습니다. 지금 업데이트하고 재시작할까요?",
                    "CalveLor 업데이트", MessageBoxButtons.YesNo,MessageBoxIcon.Information);
                if(answer==DialogResult.Yes)
                {
                    string downloaded=await AppUpdater.DownloadReleaseAsync(release);
                    // The replacement starts with --autostart, as every replacement does.
                    BeginReplacement(downloaded,true);
                    return;
                }
            }
            else if(userInitiated)
                MessageBox.Show(this,ProtocolInfo.AppName + " " + ProtocolInfo.AppVersion + "이 최신 버전입니다.",
                    "CalveLor 업데이트",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        catch(Exception ex)
        {
            // Background checks fail silently; only a check the user asked for reports the error.
            if(userInitiated)
                MessageBox.Show(this,"업데이트를 확인하지 못했습니다.\n" + ex.Message,
                    "CalveLor 업데이트",MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
    }

    void BeginReplacement(string executablePath,bool startInBackground=false)
    {
        // The flag stops a second replacement from starting while one is pending.
        if(_replacementStarting) return;
        _replacementStarting=true;
        try
        {
            AppUpdater.StartReplacement(executablePath,Application.ExecutablePath,startInBackground);
            // `_reallyExit` lets `OnClosing` allow the coming close. The close is delayed 500 ms
            // on the UI thread by a one-shot Windows Forms timer.
            _reallyExit=true;
            _replacementTimer=new Timer{Interval=500};
            _replacementTimer.Tick+=delegate { _replacementTimer.Stop(); Close(); };
            _replacementTimer.Start();
        }
        catch
        {
            // The flag is reset so a later attempt can run, and the exception is rethrown to the
            // caller.
            _replacementStarting=false;
            throw;
        }
    }

    void OnClosing(object sender, FormClosingEventArgs e)
    {
        // A user close without `_reallyExit` hides the window to the tray and keeps the process
        // running. Other close reasons, such as system shutdown, proceed.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            _backgroundMode = true;
            Hide();
            ShowInTaskbar = false;
        }
    }
    }
}
