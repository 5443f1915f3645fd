/*
 * Sets the management password for the first time with a new-password box and a confirmation box.
 * OK has no DialogResult of its own, so its click handler must pass two checks before it closes
 * with OK: a minimum length, then an exact match. On failure the dialog stays open and focus goes
 * to the box to correct. Password returns the first box's text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class PermissionPasswordSetupForm : Form
    {
        private readonly TextBox _password;
        private readonly TextBox _confirm;

        public string Password { get { return _password.Text; } }

        public PermissionPasswordSetupForm()
        {
            UiDpi.Configure(this);
            Text = "관리용 비밀번호 최초 설정";
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(450, 300);

            Controls.Add(new Label { Text = "아직 관리용 비밀번호가 없습니다.\n지금 최초로 입력한 비밀번호가 모든 관리용 PC의 설정 비밀번호가 됩니다.", Location = new Point(26, 20), Size = new Size(398, 48), ForeColor = UiTheme.Muted });
            Controls.Add(new Label { Text = "새 비밀번호", AutoSize = true, Location = new Point(26, 82), ForeColor = UiTheme.Muted });
            // MaxLength caps both boxes at 128 characters, so two long entries cannot differ only
            // past the limit.
            _password = new TextBox { UseSystemPasswordChar = true, Location = new Point(26, 105), Width = 398, MaxLength = 128 };
            UiTheme.TextBox(_password); Controls.Add(_password);
            Controls.Add(new Label { Text = "비밀번호 확인", AutoSize = true, Location = new Point(26, 151), ForeColor = UiTheme.Muted });
            _confirm = new TextBox { UseSystemPasswordChar = true, Location = new Point(26, 174), Width = 398, MaxLength = 128 };
            UiTheme.TextBox(_confirm); Controls.Add(_confirm);
            Controls.Add(new Label { Text = "6자 이상 입력하세요. 일반 로그인 비밀번호와는 별개입니다.", AutoSize = true, Location = new Point(28, 215), ForeColor = UiTheme.Muted });

            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(238, 244), Size = new Size(88, 38) };
            var ok = new Button { Text = "등록", Location = new Point(336, 244), Size = new Size(88, 38) };
            UiTheme.SecondaryButton(cancel); UiTheme.PrimaryButton(ok);
            ok.Click += delegate
            {
                // The length is checked on the raw text, so spaces count. For example, "abcde" (5
                // characters) shows the message and returns focus to the first box.
                if (_password.Text.Length < 6)
                {
                    MessageBox.Show(this, "비밀번호를 6자 이상 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _password.Focus();
                    return;
                }
                // This is an ordinal, case-sensitive comparison, so "secret1" and "Secret1" count
                // as different.
                if (_password.Text != _confirm.Text)
                {
                    MessageBox.Show(this, "비밀번호와 확인 값이 다릅니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Selecting the confirmation text first means the retyped value replaces the
                    // wrong one.
                    _confirm.SelectAll(); _confirm.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(cancel); Controls.Add(ok);
            AcceptButton = ok; CancelButton = cancel;
            Shown += delegate { _password.Focus(); };
        }
    }
}
