namespace Photon.SocketServer.ServerToServer
{
	using System;

	/// <summary>
	/// Class InitializeEncryptionEventArgs.
	/// </summary>
	public class InitializeEncryptionEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InitializeEncryptionEventArgs"/> class.
		/// </summary>
		/// <param name="returnCode">The return code.</param>
		/// <param name="debugMessage">The debug message.</param>
        public InitializeEncryptionEventArgs(short returnCode, string debugMessage)
		{
			// The values are stored as given; no return code is treated as success or failure
			// here.
			this.ReturnCode = returnCode;
			this.DebugMessage = debugMessage;
		}

		/// <summary>
		/// Gets the debug message.
		/// </summary>
		/// <value>The debug message.</value>
		public string DebugMessage { get; private set; }

		/// <summary>
		/// Gets the return code.
		/// </summary>
		/// <value>The return code.</value>
        public short ReturnCode { get; private set; }
	}
}
