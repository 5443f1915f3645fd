/*
 * Builds a fixed-size dialog that collects a new owner password in two masked text boxes. The Save
 * button's click handler checks the entry and closes the form with OK only when it passes. The
 * caller reads Password after an OK result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class OwnerPasswordChangeForm : Form
    {
        readonly TextBox _password;
        readonly TextBox _confirm;
        /// <summary>
        /// Returns the first box's text as typed, without trimming; it is meaningful only after the
        /// dialog returned OK.
        /// </summary>
        public string Password { get { return _password.Text; } }

        public OwnerPasswordChangeForm(string title, string description)
        {
            UiDpi.Configure(this);
            Text = title;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 300);

            Controls.Add(new Label { Text = description, Location = new Point(26, 20), Size = new Size(428, 49), ForeColor = UiTheme.Muted });
            Controls.Add(new Label { Text = "새 비밀번호", AutoSize = true, Location = new Point(26, 82), ForeColor = UiTheme.Muted });
            // MaxLength caps input at 128 characters, so the accepted length is 6 to 128.
            _password = new TextBox { UseSystemPasswordChar = true, Location = new Point(26, 105), Width = 350, MaxLength = 128 };
            UiTheme.TextBox(_password); Controls.Add(_password);
            HoldPasswordReveal.Add(this, Controls, _password, new Point(384, 101));
            Controls.Add(new Label { Text = "비밀번호 확인", AutoSize = true, Location = new Point(26, 151), ForeColor = UiTheme.Muted });
            _confirm = new TextBox { UseSystemPasswordChar = true, Location = new Point(26, 174), Width = 350, MaxLength = 128 };
            UiTheme.TextBox(_confirm); Controls.Add(_confirm);
            HoldPasswordReveal.Add(this, Controls, _confirm, new Point(384, 170));
            Controls.Add(new Label { Text = "6자 이상 입력하세요.", AutoSize = true, Location = new Point(28, 215), ForeColor = UiTheme.Muted });

            // Cancel carries DialogResult.Cancel, so clicking it closes the dialog without any
            // handler.
            Button cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(268, 244), Size = new Size(88, 38) };
            // Save has no DialogResult of its own, so the dialog stays open until the click
            // handler sets OK.
            Button save = new Button { Text = "변경", Location = new Point(366, 244), Size = new Size(88, 38) };
            UiTheme.SecondaryButton(cancel); UiTheme.PrimaryButton(save);
            // Length is checked before the match. For example, "abc" in both boxes fails the
            // six-character rule. "abcdef" against "abcdeg" fails the match, and the confirmation
            // is selected for retyping. Either failure returns early and leaves the dialog open.
            save.Click += delegate
            {
                if (_password.Text.Length < 6) { MessageBox.Show(this, "비밀번호를 6자 이상 입력하세요.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Information); _password.Focus(); return; }
                if (_password.Text != _confirm.Text) { MessageBox.Show(this, "비밀번호와 확인 값이 다릅니다.", "CalveLor", MessageBoxButtons.OK, MessageBoxIcon.Warning); _confirm.SelectAll(); _confirm.Focus(); return; }
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(cancel); Controls.Add(save);
            AcceptButton = save; CancelButton = cancel;
            // Focus is set on Shown rather than in the constructor, because the box can take focus
            // only once the window is visible.
            Shown += delegate { _password.Focus(); };
        }
    }

}
