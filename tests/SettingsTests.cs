/*
 * Checks that manager settings reach the jobs and their requests. QueueLimit drops an add beyond
 * it, the User-Agent list sets the header sent, and Proxy and JobTimeoutThreshold shape each HTTP
 * request.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System.Linq;
using System.Net;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class SettingsTests : ManagerTest
    {
        [Fact]
        public void QueueLimitAndUserAgentsApplyToAddedJobs()
        {
            DownloadManager.ConcurrentDownloadLimit = 1;
            DownloadManager.QueueLimit = 1;
            this.Server.ChunkDelay = 20;
            this.Server.AddFile("agent.bin", 100000);
            string defaultAgent = DownloadManager.UserAgents.Single();
            Assert.StartsWith("Download Manager 0.8.0.57, OS: ", defaultAgent);
            // After the swap only one agent is left, so every request is expected to carry it.
            DownloadManager.AddUserAgent("Test Agent/1.0");
            DownloadManager.RemoveUserAgent(defaultAgent);

            FileDownloadJob job = this.Job("agent");
            DownloadManager.AddDownload(job);
            WaitFor(() => job.Progress > 0);
            FileDownloadJob dropped = this.Job("dropped");
            // With QueueLimit 1 and the running job already queued, this add is dropped without
            // throwing.
            DownloadManager.AddDownload(dropped);
            Assert.Null(DownloadManager.GetJobByID(dropped.FileDownload.ID));
            Assert.Single(DownloadManager.GetAll());

            WaitFor(() => job.State == FileDownloadJob.DownloadState.COMPLETED);
            // The log shows that a HEAD is sent before the GET, and both carry the new agent.
            Assert.Equal(new[] { "HEAD /agent.bin Test Agent/1.0", "GET /agent.bin Test Agent/1.0" }, this.Server.Requests);
        }

        [Fact]
        public void ProxyAndTimeoutReachTheRequests()
        {
            DownloadManager.Proxy = new WebProxy(this.Server.BaseUrl);
            DownloadManager.JobRetryLimit = 0;
            this.Server.AddFile("proxied.bin", 1000);
            // The .invalid host cannot resolve, so the job completes only if the request goes to
            // the test server as a proxy, which serves the file by the URL's path.
            FileDownloadJob proxied = new FileDownloadJob(new FileDownload("http://files.invalid/proxied.bin", this.Folder, "proxied"), FileDownloadJob.DownloadPriority.NORMAL);
            DownloadManager.AddDownload(proxied);
            WaitFor(() => proxied.State == FileDownloadJob.DownloadState.COMPLETED);

            // The server answers after 3 s; the 500 ms timeout gives up first.
            DownloadManager.JobTimeoutThreshold = 500;
            this.Server.ResponseDelay = 3000;
            FileDownloadJob slow = this.Job("proxied");
            DownloadManager.AddDownload(slow);
            // The 2500 ms wait is shorter than the 3000 ms delay, so DEAD must come from the
            // timeout, with JobRetryLimit 0, and not from the server's answer.
            WaitFor(() => slow.State == FileDownloadJob.DownloadState.DEAD, 2500);
        }
    }
}
