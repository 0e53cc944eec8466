/*
 * With AutoCleanup off, checks the ways jobs leave the queue: ClearFinished removes completed
 * jobs, ClearDeadJobs removes a BROKEN one, and RemoveDownloadRecursive removes a job and every
 * job behind it through Prerequisite.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class RemoveTests : ManagerTest
    {
        [Fact]
        public void RemoveAndClearTakeJobsOutOfTheQueue()
        {
            DownloadManager.AutoCleanup = false;
            DownloadManager.JobRetryLimit = 1;
            this.Server.ChunkDelay = 20;
            this.Server.AddFile("finished.bin", 1000);
            this.Server.AddFile("parent.bin", 200000);

            FileDownloadJob finished = this.Job("finished");
            DownloadManager.AddDownload(finished);
            WaitFor(() => finished.State == FileDownloadJob.DownloadState.COMPLETED);
            // With AutoCleanup off, the completed job stays in the queue until ClearFinished
            // removes it.
            Assert.Single(DownloadManager.GetAll());
            DownloadManager.ClearFinished();
            Assert.Empty(DownloadManager.GetAll());

            FileDownloadJob broken = this.Job("broken");
            DownloadManager.AddDownload(broken);
            // broken.bin is not served, so the request gets a 404 and the job reaches BROKEN, the
            // state that ClearDeadJobs removes.
            WaitFor(() => broken.State == FileDownloadJob.DownloadState.BROKEN);
            DownloadManager.ClearDeadJobs();
            Assert.Empty(DownloadManager.GetAll());
            // Out of the queue, it would still retry after JobRetryInterval.
            broken.Stop();

            FileDownloadJob parent = this.Job("parent");
            FileDownloadJob child = this.Job("child");
            FileDownloadJob grandchild = this.Job("grandchild");
            child.Prerequisite = parent.FileDownload.ID;
            grandchild.Prerequisite = child.FileDownload.ID;
            DownloadManager.AddDownload(parent);
            DownloadManager.AddDownload(child);
            DownloadManager.AddDownload(grandchild);
            WaitFor(() => parent.Progress > 0);
            // Removing the running parent also takes the child and grandchild through their chain
            // of prerequisites, and the parent is stopped.
            DownloadManager.RemoveDownloadRecursive(parent.FileDownload.ID);
            Assert.Empty(DownloadManager.GetAll());
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, parent.State);
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, grandchild.State);
        }
    }
}
