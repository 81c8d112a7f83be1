namespace Photon.SocketServer.Rpc
{
	/// <summary>
	/// This interface represents an operation handler.
	/// </summary>
	public interface IOperationHandler
	{
		void OnDisconnect(PeerBase peer);

		/// <summary>
		/// Returns the response for the given request; OnDisconnect is called when the peer goes
		/// away.
		/// </summary>
		OperationResponse OnOperationRequest(PeerBase peer, OperationRequest operationRequest, SendParameters sendParameters);
	}
}
