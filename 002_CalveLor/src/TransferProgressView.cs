/*
 * Tracks file transfers for display. Each transfer updates one locked reading, and a shared
 * journal hands out copies of every job's reading. A control linked by Observe polls the journal
 * on a timer while jobs exist. It also reacts to the journal's Started event, so a new job shows
 * without waiting for a tick. Readings start with totals of -1, meaning unknown, and move through
 * the phases until Finish. Finished jobs drop out of the journal six seconds after they end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CalveLor
{
    internal enum TransferPhase { Preparing, Waiting, Copying, Saving, Complete, Failed }

    internal struct TransferReading
    {
        internal bool Sending;
        internal TransferPhase Phase;
        internal int Files, TotalFiles, Folders;
        internal long Bytes, TotalBytes, FileBytes, FileSize;
        internal string FileName, Error;
        /// <summary>
        /// Stays at default(DateTime) while the job runs; the journal's pruning and the button's
        /// choice of job both use this to tell running jobs from finished ones.
        /// </summary>
        internal DateTime Finished;
        // 전체 용량을 알면 바이트 기준 비율을, 파일 수만 알면 파일 수 기준 비율을 사용합니다.
        internal int Percent
        {
            get
            {
                if (Phase == TransferPhase.Complete) return 100;
                // With no file total only the current file's share can be given, e.g. 300 of 1,200
                // bytes gives 25; outside copying it returns -1, which callers treat as no figure.
                if (TotalFiles < 0)
                    return Phase == TransferPhase.Copying && FileSize > 0
                        ? (int)Math.Min(100.0, 100.0 * FileBytes / FileSize)
                        : -1;
                // Capped at 99 so 100 appears only once Phase is Complete; e.g. 512 of 1,024 bytes
                // gives 50.
                if (TotalBytes > 0) return (int)Math.Min(99, 100.0 * Bytes / TotalBytes);
                if (TotalFiles <= 0) return 0;
                return Math.Min(99, Files * 100 / TotalFiles);
            }
        }
        internal string DisplayText()
        {
            string direction = Sending ? "보내기" : "가져오기";
            string state = Phase == TransferPhase.Preparing ? "파일 목록과 용량 확인 중…"
                : Phase == TransferPhase.Waiting ? "전송 대기"
                : Phase == TransferPhase.Saving ? "저장 확인 중"
                : Phase == TransferPhase.Complete ? "복사 완료"
                : Phase == TransferPhase.Failed ? "전송 실패" : "복사 중";
            if (Phase == TransferPhase.Preparing) return direction + " · " + state;
            string percent = Percent < 0 ? "" : " · " + (TotalFiles < 0 ? "현재 파일 " : "") + Percent + "%";
            string files = "파일 " + Files.ToString("N0") + (TotalFiles < 0 ? "개" : "/" + TotalFiles.ToString("N0") + "개");
            string data = FileTransferForm.FormatSize(Bytes) + (TotalBytes < 0 ? "" : " / " + FileTransferForm.FormatSize(TotalBytes));
            string folders = Folders > 0 ? " · 폴더 " + Folders.ToString("N0") + "개" : "";
            string detail = Phase == TransferPhase.Failed ? Error : Phase == TransferPhase.Copying ? FileName : "";
            return direction + " · " + state + percent + " · " + files + " · " + data + folders
                + (string.IsNullOrEmpty(detail) ? "" : " · " + detail);
        }
    }

    // 진행률 값 하나를 두 창 사이에서 공유합니다. 값에 접근할 때마다 잠급니다.
    internal sealed class TransferActivity
    {
        private TransferReading value;
        private readonly object sync = new object();
        internal TransferActivity(bool sending)
        { value = new TransferReading { Sending = sending, TotalFiles = -1, Folders = -1, TotalBytes = -1 }; }
        internal TransferReading Read() { lock (sync) return value; }
        internal void SetTotals(int files, int folders, long bytes)
        {
            lock (sync) { value.TotalFiles = files; value.Folders = folders; value.TotalBytes = bytes; value.Phase = TransferPhase.Waiting; }
        }
        internal void BeginFile(string name, long length)
        {
            lock (sync) { value.Phase = TransferPhase.Copying; value.FileName = name; value.FileSize = length; value.FileBytes = 0; }
        }
        internal void Advance(int bytes) { lock (sync) { value.FileBytes += bytes; value.Bytes += bytes; } }
        internal void FinishFile() { lock (sync) value.Files++; }
        internal void Saving(int folders) { lock (sync) { value.Folders = folders; value.Phase = TransferPhase.Saving; } }
        internal void Finish(Exception error)
        {
            lock (sync)
            {
                value.Phase = error == null ? TransferPhase.Complete : TransferPhase.Failed;
                // On success the totals are replaced by the counted values, so the final text
                // matches what was actually copied even if the earlier totals differed.
                if (error == null) { value.TotalFiles = value.Files; value.TotalBytes = value.Bytes; }
                else value.Error = error is OperationCanceledException ? "연결이 종료되었습니다." : error.Message;
                value.Finished = DateTime.UtcNow;
            }
        }
    }

    internal sealed class TransferJournal
    {
        private readonly List<TransferActivity> jobs = new List<TransferActivity>();
        internal event Action Started;
        internal TransferActivity Start(bool sending)
        {
            TransferActivity job = new TransferActivity(sending);
            lock (jobs) { Prune(); jobs.Add(job); }
            // The handler is copied to a local before the null check and raised outside the lock,
            // so a concurrent unsubscribe cannot null it mid-call.
            Action wake = Started;
            if (wake != null) wake();
            return job;
        }
        // 이 메서드는 항상 jobs 잠금 안에서만 호출합니다. 끝난 항목은 짧게만 보여 줍니다.
        private void Prune()
        {
            DateTime cutoff = DateTime.UtcNow.AddSeconds(-6);
            // Running jobs have Finished at default and are always kept; e.g. a job finished 7
            // seconds ago is removed, one finished 5 seconds ago stays.
            jobs.RemoveAll(job => { DateTime done = job.Read().Finished; return done != default(DateTime) && done < cutoff; });
        }
        internal TransferReading[] Read()
        {
            lock (jobs) { Prune(); return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(jobs,
                (TransferActivity job) => job.Read())); }
        }
    }

    // Timer는 표시할 항목이 있을 때만 켭니다. Start 알림으로 처음 표시의 지연을 없앱니다.
    internal static class TransferProgressView
    {
        internal static void Observe(Control owner, TransferJournal journal, Action<TransferReading[]> render)
        {
            Timer timer = new Timer { Interval = 160 };
            Action refresh = () =>
            {
                if (!owner.IsHandleCreated || owner.IsDisposed) return;
                TransferReading[] value = journal.Read();
                // The timer switches itself off when the journal is empty and is switched back on
                // by the next refresh that finds a job, such as one queued by wake.
                timer.Enabled = value.Length > 0;
                render(value);
            };
            Action wake = () =>
            {
                if (!owner.IsHandleCreated || owner.IsDisposed) return;
                // Started is raised on whichever thread called Start, so the refresh is marshalled
                // to the control's thread; an InvalidOperationException from a handle lost in the
                // meantime is ignored.
                try { owner.BeginInvoke(refresh); }
                catch (InvalidOperationException) { }
            };
            timer.Tick += (object sender, EventArgs e) => refresh();
            // Subscription follows the handle, so the journal never posts to a control without
            // one, and a re-created handle subscribes again.
            owner.HandleCreated += delegate { journal.Started += wake; refresh(); };
            owner.HandleDestroyed += delegate { journal.Started -= wake; timer.Stop(); };
            owner.Disposed += delegate { journal.Started -= wake; timer.Dispose(); };
            // Covers controls whose handle already exists when Observe is called, since
            // HandleCreated has already fired for them.
            if (owner.IsHandleCreated) { journal.Started += wake; refresh(); }
        }
    }
}
