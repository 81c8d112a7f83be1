/*
 * Carries the data of a disconnect: a short code, a message text and optional byte-keyed
 * parameters. The parameterless constructor leaves Code at 0 and Message and Parameters null.
 */
using System.Collections.Generic;

namespace Photon.SocketServer.Rpc.Protocols
{
    public class DisconnectMessage
    {
        public DisconnectMessage()
        {
        }

        public DisconnectMessage(short code, string message = "", Dictionary<byte, object> parameters = null)
        {
            Code = code;
            Message = message;
            Parameters = parameters;
        }

        public short Code { get; set; }

        public string Message { get; set; }

        public Dictionary<byte, object> Parameters { get; set; }
    }
}
