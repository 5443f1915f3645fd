/*
 * Lists every journal entry as a row with a caption and a progress bar inside a bottom-docked
 * scrolling panel. Row controls are reused between refreshes, and the panel collapses to zero
 * height when nothing is listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    // 실행 중인 전송을 모두 표시하며, 내용이 넘치면 스크롤합니다.
    internal sealed class TransferProgressPanel : Panel
    {
        private readonly List<Row> rows = new List<Row>();
        private readonly ToolTip tip = new ToolTip();
        internal TransferProgressPanel(TransferJournal journal)
        {
            Dock = DockStyle.Bottom;
            Height = 0;
            AutoScroll = true;
            BackColor = UiTheme.Surface;
            TabStop = false;
            TransferProgressView.Observe(this, journal, RefreshRows);
        }
        private void RefreshRows(TransferReading[] values)
        {
            // Surplus rows are removed from the end and disposed, and missing ones are created
            // below on demand, so rows[i] always matches values[i].
            while (rows.Count > values.Length)
            {
                Row last = rows[rows.Count - 1];
                rows.RemoveAt(rows.Count - 1);
                last.Dispose();
            }
            int gap = Math.Max(4, Font.Height / 4);
            // E.g. with a 16-pixel font the gap is Max(4, 4) = 4 and each row is 16 + 16 = 32
            // pixels tall.
            int rowHeight = Font.Height + gap * 4;
            // 모든 행이 사라지면 창 영역을 차지하지 않고, 내용이 있는 동안만 부모의 높이를 스크롤 영역으로 씁니다.
            Height = values.Length == 0 ? 0 : Parent == null ? rowHeight : Parent.ClientSize.Height;
            AutoScrollMinSize = new Size(0, rowHeight * values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                if (i == rows.Count) { Row row = new Row(); rows.Add(row); Controls.Add(row); }
                Row item = rows[i];
                // Adding AutoScrollPosition.Y, which is zero or negative, places rows relative to
                // the scrolled view rather than the top of the content.
                item.SetBounds(gap * 2, i * rowHeight + AutoScrollPosition.Y, Math.Max(1, ClientSize.Width - gap * 4), rowHeight);
                item.Padding = new Padding(0, 0, 0, gap);
                item.Bar.Height = gap;
                TransferReading shown = values[i]; string text = shown.DisplayText();
                if (item.Caption.Text != text) { item.Caption.Text = text; tip.SetToolTip(item.Caption, text); }
                item.Caption.ForeColor = shown.Phase == TransferPhase.Failed ? UiTheme.Danger : UiTheme.Text;
                // 비율을 알 수 없는 구간은 마퀴 막대로 표시합니다.
                int percent = shown.Percent;
                // Failed jobs never animate even without a percent; Value is clamped to 0 because
                // a ProgressBar rejects values below its minimum.
                item.Bar.Style = percent < 0 && shown.Phase != TransferPhase.Failed ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                item.Bar.Value = Math.Max(0, percent);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not among the Controls, so it is disposed here.
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }

        private sealed class Row : Panel
        {
            internal readonly Label Caption = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            internal readonly ProgressBar Bar = new ProgressBar { Dock = DockStyle.Bottom, TabStop = false };
            internal Row() { Controls.Add(Caption); Controls.Add(Bar); }
        }
    }
}
