using System;

using Photon.SocketServer.Rpc;

namespace Photon.SocketServer.ServerToServer
{
	/// <summary>
	/// S2S Peer that initializes connection as a server and connects to remote server via UDP (ENet).
	/// </summary>
	public abstract class InboundS2SPeer : S2SPeerBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InboundS2SPeer"/> class.
		/// </summary>
		/// <param name="response">Response.</param>
		[Obsolete("Use OutboundServerPeer instead to establish connection between servers")]
		protected InboundS2SPeer(InitResponse response) : base(response)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InboundS2SPeer"/> class.
		/// </summary>
		/// <param name="initRequest">Init request.</param>
		protected InboundS2SPeer(InitRequest initRequest) : base(initRequest)
		{
		}
	}
}
