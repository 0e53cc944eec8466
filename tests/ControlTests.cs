/*
 * Drives single downloads through the static DownloadManager by ID: stop, force start past the
 * concurrency limit and an unmet prerequisite, pause and resume, and a stop made while a request
 * is still waiting on the server. Each step polls the job's Progress or State, because the
 * transfers run on other threads.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System.IO;
using System.Threading;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class ControlTests : ManagerTest
    {
        [Fact]
        public void StopForceStartPauseAndResumeOneDownload()
        {
            // With one slot, the stopped job frees it and 'resumed' takes it. That leaves 'forced'
            // with no free slot and a prerequisite that never completes, so it can only run
            // through ForceStart.
            DownloadManager.ConcurrentDownloadLimit = 1;
            this.Server.ChunkDelay = 20;
            byte[] resumed = this.Server.AddFile("resumed.bin", 200000);
            this.Server.AddFile("stopped.bin", 200000);
            this.Server.AddFile("forced.bin", 10000);

            FileDownloadJob stopped = this.Job("stopped");
            DownloadManager.AddDownload(stopped);
            WaitFor(() => stopped.Progress > 0);
            DownloadManager.StopDownload(stopped.FileDownload.ID);
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, stopped.State);

            // At the limit, and behind a prerequisite that never completes.
            FileDownloadJob job = this.Job("resumed");
            DownloadManager.AddDownload(job);
            FileDownloadJob forced = this.Job("forced");
            forced.Prerequisite = stopped.FileDownload.ID;
            DownloadManager.AddDownload(forced);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, forced.State);
            DownloadManager.ForceStart(forced.FileDownload.ID);
            WaitFor(() => forced.State == FileDownloadJob.DownloadState.COMPLETED);

            WaitFor(() => job.Progress >= 30);
            // With 20 ms between 8 KB chunks, the 200000-byte file is only partly written here.
            // Comparing every byte after ResumeDownload checks that the transfer carries on
            // correctly.
            DownloadManager.PauseDownload(job.FileDownload.ID);
            // The paused job's thread may still hold the file without sharing, so the file length
            // is read only after it is released.
            WaitForFileReleased(job);
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, job.State);
            Assert.True(new FileInfo(job.FileDownload.CompletePath).Length < resumed.Length);
            DownloadManager.ResumeDownload(job.FileDownload.ID);
            WaitFor(() => job.State == FileDownloadJob.DownloadState.COMPLETED);
            Assert.Equal(resumed, File.ReadAllBytes(job.FileDownload.CompletePath));
            // Completing the other jobs is expected not to restart the stopped one.
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, DownloadManager.GetJobByID(stopped.FileDownload.ID).State);
        }

        [Fact]
        public void AJobStoppedDuringARequestThatFailsStaysStopped()
        {
            // The server holds its answer for 1500 ms, well past the 300 ms timeout, so the
            // request fails after the stop. The single logged request shows that no retry
            // followed.
            DownloadManager.JobTimeoutThreshold = 300;
            DownloadManager.JobRetryInterval = 100;
            this.Server.ResponseDelay = 1500;
            this.Server.AddFile("slow.bin", 1000);
            FileDownloadJob job = this.Job("slow");
            DownloadManager.AddDownload(job);
            WaitFor(() => this.Server.Requests.Count == 1);
            DownloadManager.StopDownload(job.FileDownload.ID);

            // Past the timeout and the retry interval.
            Thread.Sleep(1500);
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, job.State);
            Assert.Single(this.Server.Requests);
        }
    }
}
