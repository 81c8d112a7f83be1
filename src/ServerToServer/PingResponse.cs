using System;

namespace Photon.SocketServer.ServerToServer
{
    /// <summary>
    /// Class PingResponse.
    /// </summary>
    public class PingResponse
    {
        /// <summary>
        /// The size in bytes
        /// </summary>
        public static readonly int SizeInBytes = 4 + 4; // clientTime + serverTime 

        /// <summary>
        /// Initializes a new instance of the <see cref="PingResponse"/> class.
        /// </summary>
        /// <param name="clientTime">The client time.</param>
        /// <param name="serverTime">The server time.</param>
        public PingResponse(int clientTime, int serverTime)
        {
            this.ClientTime = clientTime;
            this.ServerTime = serverTime;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PingResponse"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public PingResponse(byte[] buffer)
        {
            // The buffer holds server time first, then client time, the reverse of the
            // constructor's parameter order; at least 8 bytes are needed and byte order follows
            // BitConverter on this machine.
            this.ServerTime = BitConverter.ToInt32(buffer, 0);
            this.ClientTime = BitConverter.ToInt32(buffer, 4);
        }

        /// <summary>
        /// Gets the client time attribute from PingResponse message.
        /// </summary>
        /// <value>The client time.</value>
        public int ClientTime { get; private set; }
        /// <summary>
        /// Gets the server time attribute from PingResponse message.
		/// </summary>
        /// <value>The server time.</value>
        public int ServerTime { get; private set; }
    }
}
