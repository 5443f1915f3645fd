/*
 * Shows the most relevant transfer as the button caption, fed by the shared journal through
 * TransferProgressView, and falls back to the fixed idle caption when no jobs are listed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalveLor
{
    internal sealed class TransferProgressButton : Button
    {
        private const string IdleCaption = "\u21c4  파일 전송";
        internal TransferProgressButton(TransferJournal journal)
        {
            Text = IdleCaption;
            AccessibleName = "파일 전송";
            TransferProgressView.Observe(this, journal, ShowProgress);
        }

        // 끝나지 않은 첫 항목을 우선하고, 모두 끝났으면 마지막 항목을 표시합니다.
        private void ShowProgress(TransferReading[] jobs)
        {
            string text = IdleCaption;
            if (jobs.Length > 0)
            {
                int unfinished = Array.FindIndex(jobs, (TransferReading j) =>
                    j.Finished == default(DateTime));
                // FindIndex gives -1 when every job has finished, and then the last, most recently
                // added job is shown.
                TransferReading shown = jobs[unfinished < 0 ? jobs.Length - 1 : unfinished];
                    if (shown.Phase == TransferPhase.Preparing) text = "전송 준비 중";
                else if (shown.Phase == TransferPhase.Waiting) text = "전송 대기";
                else if (shown.Phase == TransferPhase.Saving) text = "저장 확인 중";
                else if (shown.Phase == TransferPhase.Failed) text = "전송 실패";
                else if (shown.Phase == TransferPhase.Complete) text = "전송 완료 100%";
                else text = shown.TotalFiles < 0
                    ? shown.Percent < 0 ? "전송 중" : "현재 파일 " + shown.Percent + "%"
                    : shown.Percent + "% · " + shown.Files + "/" + shown.TotalFiles;
                // 폭이 넘치지 않도록 실제 크기와 글꼴로 측정합니다.
                if (shown.Phase == TransferPhase.Copying && shown.TotalFiles >= 0)
                {
                    // E.g. "42% · 3/7" is replaced by the shorter "전송 42%" when it is wider than
                    // the client area less padding and an 8-pixel margin.
                    Size textSize = TextRenderer.MeasureText(text, Font);
                    if (textSize.Width > ClientSize.Width - Padding.Horizontal - 8)
                        text = "전송 " + shown.Percent + "%";
                }
            }
            // Assigning only on change avoids repainting the button on every 160 ms tick.
            if (Text != text) Text = text;
        }
    }
}
