/*
 * Declares two void callback types with identical signatures, each taking one FileDownloadJob as
 * sender.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
	public delegate void OnDownloadCompletedEvent(FileDownloadJob sender);
}

namespace DownloadJobCallbacks
{
	internal delegate void JobSenderCallback(BELRABEX.DownloadManager.Lib.FileDownloads.FileDownloadJob sender);
}
