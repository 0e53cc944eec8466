/*
 * Declares a void delegate receiving one FileDownloadJob as its sender.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
	public delegate void OnExiting(FileDownloadJob sender);
}
