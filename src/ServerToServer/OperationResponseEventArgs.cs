using System;

namespace Photon.SocketServer.ServerToServer
{
	/// <summary>
	/// Event arguments containing <see cref="OperationResponse"/> and <see cref="SendParameters"/>. This is a mutable class.
	/// </summary>
	public class OperationResponseEventArgs : EventArgs
	{
		/// <summary>
		/// Read-only after construction; because SendParameters is a struct, changes to the
		/// returned value do not alter these arguments.
		/// </summary>
		private readonly OperationResponse operationResponse;
		private readonly SendParameters sendParameters;
			
		/// <summary>
		/// Initializes a new instance of the <see cref="OperationResponseEventArgs"/> class.
		/// </summary>
		/// <param name="operationResponse">Operation response.</param>
		/// <param name="sendParameters">Send parameters.</param>
		public OperationResponseEventArgs(OperationResponse operationResponse, SendParameters sendParameters)
		{
			// Null is accepted and stored unchanged.
			this.operationResponse = operationResponse;
			this.sendParameters = sendParameters;
		}

		/// <summary>
		/// Gets the <see cref="OperationResponse"/>.
		/// </summary>
		/// <value>The <see cref="OperationResponse"/>.</value>
		public OperationResponse OperationResponse
		{
			get
			{
				return this.operationResponse;
			}
		}

		/// <summary>
		/// Gets the <see cref="SendParameters"/>.
		/// </summary>
		/// <value>The <see cref="SendParameters"/>.</value>
		public SendParameters SendParameters
		{
			get
			{
				return this.sendParameters;
			}
		}
	}
}
