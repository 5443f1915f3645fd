/*
 * Adds a button that unmasks a password box only while it is held, by the left mouse button or the
 * Space key. Every event that can end the hold puts the mask back: release, the pointer leaving,
 * loss of capture, loss of focus and deactivation of the owner form. The button is added to the
 * given collection and returned.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal static class HoldPasswordReveal
    {
        public static Button Add(Form owner, Control.ControlCollection controls, TextBox target, Point location)
        {
            var button = new Button
            {
                Text = "보기",
                AccessibleName = "비밀번호를 누르는 동안 보기",
                Location = location,
                Size = new Size(70, 36),
                TabStop = true
            };
            UiTheme.SecondaryButton(button);
            // This one hide action is shared by all release paths. The IsDisposed check matters
            // because owner.Deactivate can still fire after the target is gone.
            Action hide = delegate
            {
                if (!target.IsDisposed) target.UseSystemPasswordChar = true;
            };
            button.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left && !target.IsDisposed) target.UseSystemPasswordChar = false;
            };
            button.MouseUp += delegate { hide(); };
            button.MouseLeave += delegate { hide(); };
            // Capture can be lost without a MouseUp. The mask is restored only if no mouse button
            // is still down.
            button.MouseCaptureChanged += delegate
            {
                if (Control.MouseButtons == MouseButtons.None) hide();
            };
            button.LostFocus += delegate { hide(); };
            button.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Space && !target.IsDisposed)
                {
                    target.UseSystemPasswordChar = false;
                    // Suppressing the key press stops the held Space from also acting as a button
                    // press.
                    e.SuppressKeyPress = true;
                }
            };
            button.KeyUp += delegate(object sender, KeyEventArgs e)
            {
                // Releasing any key re-masks, not only Space.
                hide();
                if (e.KeyCode == Keys.Space) e.SuppressKeyPress = true;
            };
            owner.Deactivate += delegate { hide(); };
            controls.Add(button);
            return button;
        }
    }
}
