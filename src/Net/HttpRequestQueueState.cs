/*
 * Connection states of an HTTP request queue; the values are implicit, so Running is zero.
 */
namespace Photon.SocketServer.Net
{
	public enum HttpRequestQueueState
	{
		Running,
		Connecting,
		Reconnecting,
		Offline,
	}
}
