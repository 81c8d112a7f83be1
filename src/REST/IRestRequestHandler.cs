namespace Photon.SocketServer.REST
{
	/// <summary>
	/// This interface represents a REST request handler.
	/// </summary>
	internal interface IRestRequestHandler
	{
		/// <summary>
		/// This event handler is called whenever a request is received by the high level handler.
		/// </summary>
		/// <param name="request">The REST request which was received.</param>
		/// <param name="requestContext">The REST request context.</param>
		void OnReceive(RestRequest request, IRestRequestContext requestContext);
	}
}
