using BELRABEX.DownloadManager.Lib;
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.Threading;

// Usage: Example FOLDER URL [URL ...]
// Downloads each URL into FOLDER and prints how each one ended.
string folder = args[0];
CountdownEvent pending = new CountdownEvent(args.Length - 1);

for (int i = 1; i < args.Length; i++)
{
    FileDownloadJob job = new FileDownloadJob(new FileDownload(args[i], folder, ""), FileDownloadJob.DownloadPriority.NORMAL);
    job.OnExiting += sender =>
    {
        Console.WriteLine("{0} {1}", sender.State, sender.FileDownload.CompletePath);
        pending.Signal();
    };
    DownloadManager.AddDownload(job);
}

pending.Wait();
