using System;

namespace Photon.SocketServer.ServerToServer
{
	/// <summary>
	/// Event arguments containing <see cref="PingResponse"/>. This is a mutable class.
	/// </summary>
	public class PingResponseEventArgs : EventArgs
	{
		private readonly PingResponse pingResponse;

		/// <summary>
		/// Initializes a new instance of the <see cref="PingResponseEventArgs"/> class.
		/// </summary>
		/// <param name="pingResponse">The ping response.</param>
		public PingResponseEventArgs(PingResponse pingResponse)
		{
			// Stored as given; null is not rejected.
			this.pingResponse = pingResponse;
		}

		/// <summary>
		/// Gets the <see cref="PingResponse"/>.
		/// </summary>
		/// <value>The <see cref="PingResponse"/>.</value>
		public PingResponse PingResponse
		{
			get
			{
				return this.pingResponse;
			}
		}
	}
}
