using BELRABEX.DownloadManager.Lib.FileDownloads;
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
            DownloadManager.AddDownload(second);

            DownloadManager.Pause();
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, first.State);
            Assert.Equal(FileDownloadJob.DownloadState.QUEUED, second.State);

            DownloadManager.Start();
            WaitFor(() => second.Progress > 0);
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, first.State);

            DownloadManager.Pause();
            WaitForFileReleased(first);
            WaitForFileReleased(second);
            int progress = first.Progress;
            DownloadManager.Resume();
            WaitFor(() => first.Progress > progress);
            Assert.Equal(FileDownloadJob.DownloadState.PAUSED, second.State);

            DownloadManager.ShutDown();
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, first.State);
            Assert.Empty(DownloadManager.GetAll());
        }
    }
}
