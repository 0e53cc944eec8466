using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELRABEX.DownloadManager.Lib.Tests
{
    /// <summary>
    /// DownloadManager is static, so tests run one at a time. Each gets its own server and folder,
    /// and leaves the manager as it found it: settings restored, running jobs stopped, queue empty.
    /// </summary>
    public abstract class ManagerTest : IDisposable
    {
        internal readonly TestServer Server = new TestServer();
        protected readonly string Folder = Directory.CreateTempSubdirectory("dm-test-").FullName;
        private readonly int concurrentDownloadLimit = DownloadManager.ConcurrentDownloadLimit;
        private readonly bool autoCleanup = DownloadManager.AutoCleanup;
        private readonly int jobRetryLimit = DownloadManager.JobRetryLimit;
        private readonly int jobRetryInterval = DownloadManager.JobRetryInterval;
        private readonly int jobTimeoutThreshold = DownloadManager.JobTimeoutThreshold;
        private readonly int queueLimit = DownloadManager.QueueLimit;
        private readonly List<string> userAgents = new List<string>(DownloadManager.UserAgents);
        private readonly WebProxy proxy = DownloadManager.Proxy;

        /// <summary>
        /// A job for the served file NAME.bin, saved under NAME in the test's folder.
        /// </summary>
        protected FileDownloadJob Job(string name, FileDownloadJob.DownloadPriority priority = FileDownloadJob.DownloadPriority.NORMAL)
        {
            return new FileDownloadJob(new FileDownload(this.Server.BaseUrl + name + ".bin", this.Folder, name), priority);
        }

        protected static void WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A job holds its file open without sharing until its thread has stopped writing.
        /// </summary>
        protected static void WaitForFileReleased(FileDownloadJob job)
        {
            WaitFor(() =>
            {
                try
                {
                    using (new FileStream(job.FileDownload.CompletePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    return false;
                }
            });
        }

        public void Dispose()
        {
            DownloadManager.ShutDown();
            DownloadManager.Started = true;
            DownloadManager.ConcurrentDownloadLimit = this.concurrentDownloadLimit;
            DownloadManager.AutoCleanup = this.autoCleanup;
            DownloadManager.JobRetryLimit = this.jobRetryLimit;
            DownloadManager.JobRetryInterval = this.jobRetryInterval;
            DownloadManager.JobTimeoutThreshold = this.jobTimeoutThreshold;
            DownloadManager.QueueLimit = this.queueLimit;
            DownloadManager.UserAgents = this.userAgents;
            DownloadManager.Proxy = this.proxy;
            this.Server.Dispose();
            Directory.Delete(this.Folder, true);
        }
    }
}
