/*
 * Declares a public and an internal void delegate, both taking a single FileDownloadJob sender
 * argument.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
	public delegate void OnDownloadErrorOccured(FileDownloadJob sender);
}


namespace DownloadJobHandlers
{
	internal delegate void JobCompletedHandler(BELRABEX.DownloadManager.Lib.FileDownloads.FileDownloadJob sender);
}
