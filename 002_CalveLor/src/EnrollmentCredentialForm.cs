/*
 * Collects a login name and password once in a fixed-size modal dialog. The OK button checks the
 * input before it sets DialogResult.OK and closes. Cancel and Escape close through the cancel
 * button's own DialogResult. The caller reads the Username and Password properties after the
 * dialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class EnrollmentCredentialForm : Form
    {
        private readonly TextBox _username;
        private readonly TextBox _password;

        public string Username
        {
            // The name is trimmed and lower-cased on every read, so "  Admin " becomes "admin",
            // and the OK check tests the same value the caller receives.
            get { return _username.Text.Trim().ToLowerInvariant(); }
        }

        public string Password
        {
            get { return _password.Text; }
        }

        public EnrollmentCredentialForm()
        {
            Text = "CalveLor 일회용 자동 등록";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 230);
            Font = new Font("Malgun Gothic", 9F);

            var info = new Label
            {
                Left = 24,
                Top = 20,
                Width = 380,
                Height = 45,
                Text = "자동 등록할 관리자 계정으로 한 번만 로그인하세요.\n비밀번호는 등록 파일에 저장되지 않습니다."
            };
            Controls.Add(info);

            var usernameLabel = new Label { Left = 24, Top = 78, Width = 90, Text = "아이디" };
            _username = new TextBox { Left = 118, Top = 74, Width = 280, Text = "admin" };
            var passwordLabel = new Label { Left = 24, Top = 116, Width = 90, Text = "비밀번호" };
            _password = new TextBox { Left = 118, Top = 112, Width = 280, UseSystemPasswordChar = true };
            Controls.Add(usernameLabel);
            Controls.Add(_username);
            Controls.Add(passwordLabel);
            Controls.Add(_password);

            var cancel = new Button { Left = 218, Top = 170, Width = 85, Height = 34, Text = "취소", DialogResult = DialogResult.Cancel };
            // This button has no DialogResult, so Enter (via AcceptButton) and clicks run the
            // check below instead of closing at once.
            var ok = new Button { Left = 313, Top = 170, Width = 85, Height = 34, Text = "발급" };
            ok.Click += delegate
            {
                // The length is measured after trimming, so "ab " fails. The password is not
                // trimmed, so a single space passes.
                if (Username.Length < 3 || Password.Length == 0)
                {
                    MessageBox.Show(this, "아이디와 비밀번호를 입력하세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(cancel);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            // Focus and selection are set in Shown because the box cannot take focus before the
            // form is visible. Selecting the prefilled "admin" lets typing replace it.
            Shown += delegate
            {
                _username.SelectAll();
                _username.Focus();
            };
        }
    }
}
