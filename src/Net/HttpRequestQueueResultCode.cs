/*
 * Outcomes reported for a queued HTTP request; Success is zero, which is also the default.
 */
namespace Photon.SocketServer.Net
{
	public enum HttpRequestQueueResultCode
	{
		Success = 0,
		RequestTimeout = 1,
		QueueTimeout = 2,
		Offline = 3,
		QueueFull = 4,
		Error = 5,
	}
}
