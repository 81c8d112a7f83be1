/*
 * Callback signature that receives a queued HTTP request's outcome, the request and the caller's
 * state.
 */
namespace Photon.SocketServer.Net
{
	public delegate void HttpRequestQueueCallback(
		HttpRequestQueueResultCode result,
		AsyncHttpRequest request,
		object userState);
}
