/*
 * Checks the manager's lookups over a queue that runs nothing. It also checks that TryStartNextJob
 * obeys the concurrency limit and starts the highest-priority queued job once a slot exists.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class LookupTests : ManagerTest
    {
        [Fact]
        public void QueuedJobsAreFoundByIdStateContextAndPriority()
        {
            // With no free slot and nothing running to displace, every job stays queued.
            DownloadManager.ConcurrentDownloadLimit = 0;
            this.Server.AddFile("high.bin", 1000);
            FileDownloadJob low = this.Job("low", FileDownloadJob.DownloadPriority.LOW);
            FileDownloadJob high = this.Job("high", FileDownloadJob.DownloadPriority.HIGH);
            FileDownloadJob noContext = this.Job("none");
            low.Context = "ctx";
            high.Context = "ctx";
            DownloadManager.AddDownload(low);
            DownloadManager.AddDownload(noContext);
            DownloadManager.AddDownload(high);

            // GetByContext keeps the order in which the jobs were added and skips the job that has
            // no Context.
            Assert.Equal(new[] { low, high }, DownloadManager.GetByContext("ctx"));
            Assert.Same(noContext, DownloadManager.GetJobByID(noContext.FileDownload.ID));
            Assert.Equal(3, DownloadManager.GetByState(FileDownloadJob.DownloadState.QUEUED).Count);
            Assert.Equal(3, DownloadManager.GetAll().Count);
            // 'high' is chosen over the earlier LOW and NORMAL jobs, so GetNextJob goes by
            // priority, not by the order of adding.
            Assert.Same(high, DownloadManager.GetNextJob(FileDownloadJob.DownloadState.QUEUED));

            DownloadManager.TryStartNextJob(FileDownloadJob.DownloadState.QUEUED);
            Assert.Empty(DownloadManager.GetByState(FileDownloadJob.DownloadState.INPROGRESS));
            DownloadManager.ConcurrentDownloadLimit = 1;
            // One free slot lets 'high' start. Putting the limit back to 0 keeps the other two
            // queued, so 2 jobs remain after 'high' completes and leaves.
            DownloadManager.TryStartNextJob(FileDownloadJob.DownloadState.QUEUED);
            DownloadManager.ConcurrentDownloadLimit = 0;
            WaitFor(() => high.State == FileDownloadJob.DownloadState.COMPLETED);
            Assert.Equal(2, DownloadManager.GetAll().Count);
        }
    }
}
