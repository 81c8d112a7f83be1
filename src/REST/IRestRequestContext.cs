namespace Photon.SocketServer.REST
{
	/// <summary>
	/// This interface represents the request context.
	/// </summary>
	public interface IRestRequestContext
	{
		/// <summary>
		/// This method sens a response to the request (which was received earlier via OnRequest) to the client which sent the request.
		/// </summary>
		/// <param name="data">Reponse data (for example a JSON string)</param>
		/// <returns>Indicates if the response was sent successfully or not</returns>
		SendResult SendResponse(byte[] data);

		/// <summary>
		/// String overload of the byte-array SendResponse; returns the same SendResult for delivery
		/// status.
		/// </summary>
		SendResult SendResponse(string data);

		/// <summary>
		/// This method sens an error response to the request (which was received earlier via OnRequest) to the client which sent the request.
		/// </summary>
		/// <param name="code">Error code</param>
		/// <param name="message">Error description</param>
		/// <returns>Indicates if the response was sent successfully or not</returns>
		SendResult SendErrorResponse(int code, string message);
	}
}
