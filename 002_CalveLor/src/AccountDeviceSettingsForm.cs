/*
 * Builds a dialog that lists the enabled devices as a checked list sorted by name, with previously
 * selected ids pre-checked. Saving copies the checked devices into SelectedDevices and closes with
 * OK. Cancelling leaves that property unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class AccountDeviceSettingsForm : Form
    {
        readonly CheckedListBox _devices;
        /// <summary>
        /// Stays null unless Save was clicked.
        /// </summary>
        public List<ManagedDevice> SelectedDevices { get; private set; }

        public AccountDeviceSettingsForm(IEnumerable<ManagedDevice> devices, IEnumerable<string> selectedDeviceIds)
        {
            UiDpi.Configure(this);
            Text = "내 계정 컴퓨터 설정"; Font = new Font("Segoe UI", 9.5f); BackColor = UiTheme.Background; ForeColor = UiTheme.Text;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(620, 430);
            Controls.Add(new Label { Text = "이 계정으로 로그인한 컴퓨터만 추가할 수 있습니다.\n계정 이름과 선택 내용은 다른 사용자 화면에 표시되지 않습니다.", Location = new Point(26, 20), Size = new Size(568, 48), ForeColor = UiTheme.Muted });
            Controls.Add(new Label { Text = "내 계정 컴퓨터 (현재 PC 추가 가능)", AutoSize = true, Location = new Point(26, 82), ForeColor = UiTheme.Muted });
            _devices = new CheckedListBox { Location = new Point(26, 106), Size = new Size(568, 230), CheckOnClick = true, FormattingEnabled = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            // A null id list counts as empty. Ids match ordinally, so "Abc" and "abc" are
            // different devices.
            var selected = new HashSet<string>(selectedDeviceIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Null and disabled devices are dropped before sorting. A selected id that belongs to
            // a disabled device is never shown, so it is missing from the saved result.
            var all = devices == null ? new List<ManagedDevice>() : devices.Where(item => item != null && item.Enabled).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            foreach (var device in all)
            {
                // Add returns the new item's index, which SetItemChecked needs to tick it.
                int index = _devices.Items.Add(device);
                if (selected.Contains(device.Id)) _devices.SetItemChecked(index, true);
            }
            // Display text is formatted at paint time as "Name · Id · role". Role matches exactly:
            // "owner" and "manager" get their own labels, and any other value, including null,
            // shows the managed-PC label.
            _devices.Format += delegate(object sender, ListControlConvertEventArgs e) { var d = e.ListItem as ManagedDevice; if (d != null) e.Value = d.Name + "  ·  " + d.Id + "  ·  " + (d.Role == "owner" ? "OWNER" : d.Role == "manager" ? "관리용 PC" : "관리 대상 PC"); };
            Controls.Add(_devices);
            Controls.Add(new Label { Text = "새 컴퓨터는 그 PC에서 이 계정으로 로그인해야 목록에 추가됩니다.", AutoSize = true, Location = new Point(28, 350), ForeColor = UiTheme.Muted });
            Button cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(408, 380), Size = new Size(88, 38) };
            Button save = new Button { Text = "저장", Location = new Point(506, 380), Size = new Size(88, 38) };
            UiTheme.SecondaryButton(cancel); UiTheme.PrimaryButton(save);
            // CheckedItems keeps list order, so the result is sorted by name.
            save.Click += delegate { SelectedDevices = _devices.CheckedItems.Cast<ManagedDevice>().ToList(); DialogResult = DialogResult.OK; Close(); };
            Controls.Add(cancel); Controls.Add(save); AcceptButton = save; CancelButton = cancel;
        }
    }


}
