/*
 * Sends replies for one request back through the native peer, always reliable, ordered and marked
 * as binary. Strings are UTF-8 encoded, and errors are sent as plain text rather than as an HTTP
 * status line.
 */
namespace Photon.SocketServer.REST
{
	using System.Text;

	using PhotonHostRuntimeInterfaces;

	internal class RestRequestContext : IRestRequestContext
	{
		private readonly IPhotonPeer nativePeer;

		public RestRequestContext(IPhotonPeer nativePeer)
		{
			this.nativePeer = nativePeer;
		}

		public SendResult SendResponse(byte[] data)
		{
			return (SendResult)this.nativePeer.Send(data, MessageReliablity.ReliableOrdered, 0, MessageContentType.Binary);
		}

		public SendResult SendResponse(string data)
		{
			return (SendResult)this.nativePeer.Send(Encoding.UTF8.GetBytes(data), MessageReliablity.ReliableOrdered, 0, MessageContentType.Binary);
		}

		public SendResult SendErrorResponse(int code, string message)
		{
			// For example, code 404 with "Not found" sends the UTF-8 text "404, Not found".
			return this.SendResponse(string.Format("{0}, {1}", code, message));
		}
	}
}
