/*
 * Checks that a FileDownloadJob written and read back with DataContractSerializer keeps its ID,
 * URL, complete path, schedule, priority and Context. It needs no server or manager, so it does
 * not derive from ManagerTest.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
using System;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    public class PersistenceTests
    {
        [Fact]
        public void AJobRoundTripsThroughDataContractSerializer()
        {
            FileDownloadJob job = new FileDownloadJob(new FileDownload("http://127.0.0.1/a.bin", "downloads", "a file"), new DateTime(2030, 1, 2, 3, 4, 5), FileDownloadJob.DownloadPriority.HIGH);
            job.Context = "ctx";
            DataContractSerializer serializer = new DataContractSerializer(typeof(FileDownloadJob));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, job);
            // WriteObject leaves the stream at its end, so the stream is rewound before ReadObject
            // can read anything.
            stream.Position = 0;
            FileDownloadJob copy = (FileDownloadJob)serializer.ReadObject(stream);

            Assert.Equal(job.FileDownload.ID, copy.FileDownload.ID);
            Assert.Equal(job.FileDownload.SourceURL, copy.FileDownload.SourceURL);
            Assert.Equal(job.FileDownload.CompletePath, copy.FileDownload.CompletePath);
            Assert.Equal(job.Schedule, copy.Schedule);
            Assert.Equal(job.Priority, copy.Priority);
            Assert.Equal("ctx", copy.Context);
        }
    }
}
