namespace Photon.SocketServer.Net
{
    /// <summary>
    /// An HTTP request handed back by the HTTP request queue through <see cref="HttpRequestQueueCallback"/>.
    /// </summary>
    public class AsyncHttpRequest
    {
    }
}
