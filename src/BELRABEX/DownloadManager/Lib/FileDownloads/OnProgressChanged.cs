/*
 * Declares a void callback type taking one FileDownloadJob sender argument.
 */
using BELRABEX.DownloadManager.Lib.FileDownloads;
namespace BELRABEX.DownloadManager.Lib.FileDownloads
{
	public delegate void OnProgressChanged(FileDownloadJob sender);
}
