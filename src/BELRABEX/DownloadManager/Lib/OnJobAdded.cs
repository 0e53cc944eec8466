/*
 * Declares a void delegate taking an untyped object as sender.
 */
namespace BELRABEX.DownloadManager.Lib
{
	public delegate void OnJobAdded(object sender);
}
