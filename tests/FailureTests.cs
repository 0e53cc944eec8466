/*
 * Checks how downloads end when they fail: a checksum mismatch, a file the server lacks, a job
 * waiting on a failed one, and a transfer cut short by a server that ignores ranges. Short retry
 * intervals keep the waits brief.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class FailureTests : ManagerTest
    {
        [Fact]
        public void CorruptAndUnreachableDownloadsFailAndTakeTheirDependentsAlong()
        {
            DownloadManager.JobRetryLimit = 1;
            DownloadManager.JobRetryInterval = 100;
            // Slow enough that the dependent is queued while its prerequisite still runs.
            this.Server.ChunkDelay = 300;
            this.Server.AddFile("corrupt.bin", 5000);
            this.Server.AddFile("dependent.bin", 5000);
            FileDownloadJob corrupt = this.Job("corrupt");
            corrupt.FileDownload.MD5 = "00000000000000000000000000000000";
            FileDownloadJob missing = this.Job("missing");
            FileDownloadJob dependent = this.Job("dependent");
            // The dependent waits on 'corrupt' and is expected to end STOPPED without running once
            // that job fails.
            dependent.Prerequisite = corrupt.FileDownload.ID;
            int errors = 0, exits = 0;
            foreach (FileDownloadJob job in new[] { corrupt, missing })
            {
                job.OnError += sender => Interlocked.Increment(ref errors);
                job.OnExiting += sender => Interlocked.Increment(ref exits);
                DownloadManager.AddDownload(job);
            }
            DownloadManager.AddDownload(dependent);

            // Only corrupt and missing count exits, but the dependent must also leave the queue
            // before GetAll is empty.
            WaitFor(() => exits == 2 && DownloadManager.GetAll().Count == 0);
            Assert.Equal(FileDownloadJob.DownloadState.CORRUPTED, corrupt.State);
            Assert.Equal(FileDownloadJob.DownloadState.DEAD, missing.State);
            Assert.Equal(FileDownloadJob.DownloadState.STOPPED, dependent.State);
            // Two errors across the two failed jobs, although 'missing' is requested twice.
            Assert.Equal(2, errors);
            // The first try and JobRetryLimit retries.
            Assert.Equal(2, this.Server.Requests.Count(request => request.StartsWith("HEAD /missing.bin")));
        }

        [Fact]
        public void ADownloadCutShortIsRetriedFromAServerWithoutRanges()
        {
            DownloadManager.JobRetryInterval = 100;
            // The first GET sends 10000 bytes with no Content-Length and then closes. The retry
            // cannot resume by range, so it must fetch all 30000 bytes again, which gives exactly
            // two GETs.
            this.Server.IgnoreRanges = true;
            this.Server.CutAt = 10000;
            byte[] cut = this.Server.AddFile("cut.bin", 30000);
            FileDownloadJob job = this.Job("cut");
            DownloadManager.AddDownload(job);

            WaitFor(() => job.State == FileDownloadJob.DownloadState.COMPLETED);
            Assert.Equal(cut, File.ReadAllBytes(job.FileDownload.CompletePath));
            Assert.Equal(2, this.Server.Requests.Count(request => request.StartsWith("GET /cut.bin")));
        }
    }
}
