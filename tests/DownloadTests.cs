/*
 * Checks a full run of two jobs, one named and one unnamed: both finish at the path
 * FileDownload.CompletePath gives, hold the served bytes and raise the manager's and each job's
 * events. A second add of an equal job is then expected to throw and leave a single entry.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class DownloadTests : ManagerTest
    {
        [Fact]
        public void AddedDownloadsLandAtTheirCompletePath()
        {
            byte[] named = this.Server.AddFile("named.bin", 30000);
            byte[] unnamed = this.Server.AddFile("unnamed.bin", 20000);
            FileDownloadJob first = new FileDownloadJob(new FileDownload(this.Server.BaseUrl + "named.bin", this.Folder, "my file"), FileDownloadJob.DownloadPriority.NORMAL);
            // The checksum is correct but in lowercase hex, and the job is still expected to
            // complete.
            first.FileDownload.MD5 = Convert.ToHexString(MD5.HashData(named)).ToLower();
            FileDownloadJob second = new FileDownloadJob(new FileDownload(this.Server.BaseUrl + "unnamed.bin", this.Folder, ""), FileDownloadJob.DownloadPriority.NORMAL);
            int added = 0, completed = 0, exited = 0, progressed = 0;
            DownloadManager.OnJobAdded += sender => Interlocked.Increment(ref added);
            try
            {
                foreach (FileDownloadJob job in new[] { first, second })
                {
                    job.OnCompleted += sender => Interlocked.Increment(ref completed);
                    job.OnExiting += sender => Interlocked.Increment(ref exited);
                    job.OnProgressChanged += sender => Interlocked.Increment(ref progressed);
                    DownloadManager.AddDownload(job);
                }

                // Also waiting for GetAll to empty relies on finished jobs leaving the queue by
                // themselves under the restored AutoCleanup setting.
                WaitFor(() => exited == 2 && DownloadManager.GetAll().Count == 0);
            }
            finally
            {
                // OnJobAdded is static, so the handler is removed even when the test fails, and it
                // cannot count adds in later tests.
                DownloadManager.OnJobAdded = null;
            }

            Assert.Equal(FileDownloadJob.DownloadState.COMPLETED, first.State);
            Assert.Equal(FileDownloadJob.DownloadState.COMPLETED, second.State);
            // The space in "my file" becomes an underscore and the .bin extension is kept. With no
            // name, the file is named by CalculateStringChecksum of the URL, a dash and the served
            // file name.
            Assert.Equal(Path.Combine(this.Folder, "my_file.bin"), first.FileDownload.CompletePath);
            Assert.Equal(Path.Combine(this.Folder, Belrabex.Utilities.SecurityUtility.CalculateStringChecksum(second.FileDownload.SourceURL) + "-unnamed.bin"), second.FileDownload.CompletePath);
            Assert.Equal(named, File.ReadAllBytes(first.FileDownload.CompletePath));
            Assert.Equal(unnamed, File.ReadAllBytes(second.FileDownload.CompletePath));
            Assert.Equal(2, added);
            Assert.Equal(2, completed);
            Assert.True(progressed >= 2);

            // A limit of 0 keeps the first 'again' queued, so adding a second job for the same URL
            // and name is expected to throw.
            DownloadManager.ConcurrentDownloadLimit = 0;
            DownloadManager.AddDownload(this.Job("again"));
            Assert.Throws<ApplicationException>(() => DownloadManager.AddDownload(this.Job("again")));
            Assert.Single(DownloadManager.GetAll());
        }
    }
}
