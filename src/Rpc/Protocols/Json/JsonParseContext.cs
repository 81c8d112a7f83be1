/*
 * Parse cursor over a JSON string; as a ref struct, it can only live on the stack.
 */
namespace Photon.SocketServer.Rpc.Protocols.Json
{
	public ref struct JsonParseContext
	{
		public string data;
		public int index;
        public string ErrorMsg;
    }
}
