/*
 * Walks through the manager-wide controls Pause, Start, Resume and ShutDown with a HIGH and a LOW
 * job sharing one slot. After each step it checks which jobs run, wait or stop.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System.Threading;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class ManagerRunTests : ManagerTest
    {
        [Fact]
        public void PauseStartResumeAndShutDownTheManager()
        {
            DownloadManager.ConcurrentDownloadLimit = 1;
            this.Server.ChunkDelay = 50;
            this.Server.AddFile("first.bin", 200000);
            this.Server.AddFile("second.bin", 200000);
            FileDownloadJob first = this.Job("first", FileDownloadJob.DownloadPriority.HIGH);
            FileDownloadJob second = this.Job("second", FileDownloadJob.DownloadPriority.LOW);
            DownloadManager.AddDownload(first);
            WaitFor(() => first.Progress > 0);
            // 'second' is added while 'first' holds the only slot, so it waits as QUEUED.
            DownloadManager.AddDownload(second);

            DownloadManager.Pause();
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, first.State);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, second.State);

            // Paused, the manager starts no job by itself: not one just added, nor a queued one when
            // a forced job finishes.
            this.Server.AddFile("forced.bin", 10000);
            FileDownloadJob forced = this.Job("forced");
            bool exited = false;
            forced.OnExiting += sender => exited = true;
            DownloadManager.AddDownload(forced);
            // The sleep gives the manager time in which it could start 'forced' by itself.
            // ForceStart then runs it anyway.
            Thread.Sleep(300);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, forced.State);
            DownloadManager.ForceStart(forced.FileDownload.ID);
            WaitFor(() => exited);
            Thread.Sleep(300);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, second.State);

            // Start lets 'second' take the slot, while 'first', paused by the manager, stays
            // PAUSED.
            DownloadManager.Start();
            WaitFor(() => second.Progress > 0);
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, first.State);

            DownloadManager.Pause();
            WaitForFileReleased(first);
            WaitForFileReleased(second);
            // With one slot, Resume continues 'first', the higher priority, beyond its saved
            // progress, and 'second' stays PAUSED.
            int progress = first.Progress;
            DownloadManager.Resume();
            WaitFor(() => first.Progress > progress);
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, second.State);

            DownloadManager.ShutDown();
            // ShutDown stops the paused job and empties the queue.
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, first.State);
            Assert.Empty(DownloadManager.GetAll());
        }
    }
}
