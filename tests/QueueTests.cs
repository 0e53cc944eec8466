/*
 * Checks priority in a one-slot queue. A HIGH job added while a LOW one runs displaces it, both
 * still finish with the right bytes, and jobs that are not ready are never picked.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.IO;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class QueueTests : ManagerTest
    {
        [Fact]
        public void HigherPriorityDisplacesARunningLowerOneAndNotReadyJobsWait()
        {
            DownloadManager.ConcurrentDownloadLimit = 1;
            this.Server.ChunkDelay = 20;
            byte[] lowBytes = this.Server.AddFile("low.bin", 200000);
            byte[] highBytes = this.Server.AddFile("high.bin", 100000);
            this.Server.AddFile("later.bin", 1000);
            this.Server.AddFile("after.bin", 1000);

            FileDownloadJob low = this.Job("low", FileDownloadJob.DownloadPriority.LOW);
            DownloadManager.AddDownload(low);
            WaitFor(() => low.Progress > 0);

            // At the limit, a job scheduled later and one behind it wait; neither is ready.
            FileDownloadJob later = new FileDownloadJob(new FileDownload(this.Server.BaseUrl + "later.bin", this.Folder, "later"), DateTime.Now.AddHours(1), FileDownloadJob.DownloadPriority.LOW);
            FileDownloadJob after = this.Job("after", FileDownloadJob.DownloadPriority.LOW);
            after.Prerequisite = later.FileDownload.ID;
            // 'later' is scheduled an hour ahead and 'after' depends on it, so GetNextJob finds
            // neither ready and returns null.
            DownloadManager.AddDownload(later);
            DownloadManager.AddDownload(after);
            Assert.Equal(FileDownloadJob.DownloadState.INPROGRESS, low.State);
            Assert.Null(DownloadManager.GetNextJob(FileDownloadJob.DownloadState.QUEUED));

            FileDownloadJob high = this.Job("high", FileDownloadJob.DownloadPriority.HIGH);
            DownloadManager.AddDownload(high);
            // Adding 'high' is expected to send 'low' back to QUEUED at once. Its full, matching
            // bytes at the end show that it later runs to completion.
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, low.State);
            WaitFor(() => low.State == FileDownloadJob.DownloadState.COMPLETED);
            Assert.Equal(FileDownloadJob.DownloadState.COMPLETED, high.State);
            Assert.Equal(highBytes, File.ReadAllBytes(high.FileDownload.CompletePath));
            Assert.Equal(lowBytes, File.ReadAllBytes(low.FileDownload.CompletePath));
            // When the slot frees up, neither waiting job is started, because neither is ready
            // yet.
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, later.State);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, after.State);
        }
    }
}
