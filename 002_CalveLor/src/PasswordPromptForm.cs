/*
 * Shows a generic modal password prompt with a caller-supplied title and message. Both buttons
 * carry their own DialogResult, so nothing is checked: OK can return an empty Password. Callers
 * read Password after ShowDialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class PasswordPromptForm : Form
    {
        private readonly TextBox _password;
        public string Password { get { return _password.Text; } }

        public PasswordPromptForm(string title, string message)
        {
            UiDpi.Configure(this);
            Text = title;
            Font = new Font("Segoe UI", 9.5F);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(430, 205);
            // AutoEllipsis cuts a long message to fit the fixed 382×44 area instead of growing the
            // dialog.
            Controls.Add(new Label { Text = message, AutoEllipsis = true, Location = new Point(24, 22), Size = new Size(382, 44), ForeColor = UiTheme.Muted });
            _password = new TextBox { UseSystemPasswordChar = true, Location = new Point(24, 78), Width = 382 };
            UiTheme.TextBox(_password);
            Controls.Add(_password);
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(220, 137), Size = new Size(88, 38) };
            var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(318, 137), Size = new Size(88, 38) };
            UiTheme.SecondaryButton(cancel); UiTheme.PrimaryButton(ok);
            Controls.Add(cancel); Controls.Add(ok); AcceptButton = ok; CancelButton = cancel;
            // Focus is set in Shown because the box cannot take it before the form is visible.
            Shown += delegate { _password.Focus(); };
        }
    }
}
