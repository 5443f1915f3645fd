/*
 * Asks for a device ID and, when passwordRequired is true, a password. A panel under the ID box
 * lists up to 20 of the given targets, filtered by ID or name as the user types. Clicking a row
 * copies its ID into the box, hides the panel and moves focus to the password box. When
 * passwordRequired is false, the password controls are hidden and the dialog and buttons move up
 * 80 px. Both buttons carry their own DialogResult, so no input is checked before OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class DirectConnectForm : Form
    {
        private readonly TextBox _deviceId;
        private readonly TextBox _password;
        private readonly Panel _suggestions;
        private readonly List<RecentDirectTarget> _targets;

        /// <summary>
        /// The ID is trimmed on read. MaxLength 9 on the box limits what can be typed.
        /// </summary>
        public string DeviceId { get { return _deviceId.Text.Trim(); } }
        public string Password { get { return _password.Text; } }

        public DirectConnectForm(List<RecentDirectTarget> targets, bool passwordRequired = true)
        {
            UiDpi.Configure(this);
            Text = "관리용 PC 직접 연결";
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            // The buttons sit at 452 or 372 and are 38 px tall, which leaves a 20 px bottom margin
            // at either height (510 or 430).
            ClientSize = new Size(470, passwordRequired ? 510 : 430);
            // ToList makes a new list, so later changes to the caller's list do not affect the
            // suggestions. The items themselves are shared, and a null argument becomes an empty
            // list.
            _targets = (targets ?? new List<RecentDirectTarget>()).ToList();

            Controls.Add(new Label { Text = passwordRequired ? "장치 ID 입력칸을 누르면 관리용 PC와 OWNER 목록이 표시됩니다.\n공용 관리자 비밀번호 또는 대상 PC 전용 비밀번호를 입력하세요." : "장치 ID 입력칸을 누르면 이 계정 전용 관리용 PC와 OWNER 목록이 표시됩니다.\n별도 연결 비밀번호는 필요하지 않습니다.", Location = new Point(26, 20), Size = new Size(410, 47), ForeColor = UiTheme.Muted });
            Controls.Add(new Label { Text = "장치 ID", AutoSize = true, Location = new Point(26, 82), ForeColor = UiTheme.Muted });
            _deviceId = new TextBox { Location = new Point(26, 105), Width = 418, MaxLength = 9 }; UiTheme.TextBox(_deviceId); NativeTextBox.SetCueBanner(_deviceId, "장치 ID 또는 컴퓨터 이름으로 관리용 PC 검색"); Controls.Add(_deviceId);
            Controls.Add(new Label { Text = "접속 비밀번호", AutoSize = true, Location = new Point(26, 326), ForeColor = UiTheme.Muted, Visible = passwordRequired });
            _password = new TextBox { Location = new Point(26, 349), Width = 418, UseSystemPasswordChar = true, MaxLength = 128, Visible = passwordRequired }; UiTheme.TextBox(_password); Controls.Add(_password);
            Controls.Add(new Label { Text = "장치 ID 입력칸을 누르면 등록된 관리용 PC와 OWNER가 자동완성으로 표시됩니다.", Location = new Point(28, passwordRequired ? 393 : 326), Size = new Size(416, 38), ForeColor = UiTheme.Muted });

            int cancelTop = passwordRequired ? 452 : 372;
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(253, cancelTop), Size = new Size(88, 38) };
            var ok = new Button { Text = "연결", DialogResult = DialogResult.OK, Location = new Point(356, cancelTop), Size = new Size(88, 38) };
            UiTheme.SecondaryButton(cancel); UiTheme.PrimaryButton(ok);
            Controls.Add(cancel); Controls.Add(ok); AcceptButton = ok; CancelButton = cancel;

            // The panel spans y 138 to 312, between the ID box and the password label at 326.
            // BringToFront draws it over anything else in that area.
            _suggestions = new Panel { Location = new Point(26, 138), Size = new Size(418, 174), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, AutoScroll = true, Visible = false };
            Controls.Add(_suggestions);
            _suggestions.BringToFront();
            // Both Enter and Click show the full list. Click covers clicking again in a box that
            // already has focus after the panel was hidden.
            _deviceId.Enter += delegate { ShowSuggestions(""); };
            _deviceId.Click += delegate { ShowSuggestions(""); };
            // The Focused guard stops changes to Text made while the box lacks focus from
            // reopening the panel.
            _deviceId.TextChanged += delegate { if (_deviceId.Focused) ShowSuggestions(_deviceId.Text); };
            _deviceId.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) { _suggestions.Visible = false; e.Handled = true; }
            };
            _password.Enter += delegate { _suggestions.Visible = false; };
            Shown += delegate { _deviceId.Focus(); ShowSuggestions(""); };
        }

        /// <summary>
        /// Rebuilds the panel's rows from scratch for the given query, then shows the panel only if
        /// something matched.
        /// </summary>
        private void ShowSuggestions(string query)
        {
            string needle = (query ?? "").Trim();
            List<RecentDirectTarget> matches = _targets.Where(delegate(RecentDirectTarget target)
            {
                if (target == null) return false;
                // An empty query matches every non-null target, so the first 20 are shown in list
                // order.
                if (needle.Length == 0) return true;
                // The query may match anywhere in the text. The ID is compared ordinally and the
                // name by culture, both ignoring case. For example, "12" matches the ID
                // "101234567".
                return (target.Id ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (target.Name ?? "").IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }).Take(20).ToList();
            _suggestions.SuspendLayout();
            // Disposing a row takes it out of the panel and frees its handles and its labels'.
            while (_suggestions.Controls.Count > 0) _suggestions.Controls[0].Dispose();
            // The row width leaves room for a vertical scroll bar, so rows do not get a horizontal
            // scroll bar once the list overflows.
            int rowWidth = _suggestions.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 3;
            int y = 0;
            foreach (RecentDirectTarget item in matches)
            {
                RecentDirectTarget target = item;
                var row = new Panel { Location = new Point(0, y), Size = new Size(rowWidth, 48), BackColor = Color.White, Cursor = Cursors.Hand };
                // The role is compared exactly, so only the lowercase "owner" shows OWNER.
                var name = new Label { Text = (string.IsNullOrWhiteSpace(target.Name) ? "관리용 PC" : target.Name) + " · " + (target.Role == "owner" ? "OWNER" : "관리용 PC"), Location = new Point(10, 4), Size = new Size(rowWidth - 104, 19), AutoEllipsis = true, ForeColor = UiTheme.Text, BackColor = Color.White, Cursor = Cursors.Hand };
                // If direct connection is disabled, that status wins over online or offline.
                var id = new Label { Text = target.Id + " · " + (!target.DirectEnabled ? "직접 연결 차단" : target.Online ? "온라인" : "오프라인"), Location = new Point(10, 24), Size = new Size(rowWidth - 104, 16), ForeColor = UiTheme.Success, BackColor = Color.White, Cursor = Cursors.Hand };
                var version = new Label { Text = string.IsNullOrWhiteSpace(target.Version) ? "미확인" : "v" + target.Version, Location = new Point(rowWidth - 92, 14), Size = new Size(78, 20), TextAlign = ContentAlignment.MiddleRight, AutoEllipsis = true, ForeColor = UiTheme.Muted, BackColor = Color.White, Cursor = Cursors.Hand };
                EventHandler select = delegate
                {
                    // Setting Text can fire TextChanged while the ID box still has focus (labels
                    // do not take focus), which reopens the panel. Hiding it on the next line is
                    // therefore needed after this assignment.
                    _deviceId.Text = target.Id;
                    _suggestions.Visible = false;
                    if (_password.Visible) _password.Focus();
                };
                // A click on a child label does not reach the row panel, so each label needs the
                // same handler.
                row.Click += select; name.Click += select; id.Click += select; version.Click += select;
                row.Controls.Add(name); row.Controls.Add(id); row.Controls.Add(version); _suggestions.Controls.Add(row);
                y += 48;
            }
            // The rows are stacked 48 px apart. For example, 20 rows give a height of 960, which
            // scrolls inside the 174 px panel.
            _suggestions.AutoScrollMinSize = new Size(0, y);
            _suggestions.ResumeLayout();
            _suggestions.Visible = matches.Count > 0;
            if (_suggestions.Visible) _suggestions.BringToFront();
        }

        /// <summary>
        /// Focuses the ID box and rebuilds the full list. It returns true only when the panel is
        /// visible and has at least one row, so before the form is shown, Visible reads false.
        /// </summary>
        internal bool ShowSuggestionPreview()
        {
            _deviceId.Focus();
            ShowSuggestions("");
            _suggestions.Show();
            _suggestions.BringToFront();
            _suggestions.Refresh();
            return _suggestions.Visible && _suggestions.Controls.Count > 0;
        }
    }
}
