namespace Photon.SocketServer.Rpc.Protocols.GpBinary
{
	internal static class LittleEndianWriter
	{
		/// <summary>
		/// Bytes are copied in host order; the caller must leave room at offset + 1 or an
		/// IndexOutOfRangeException is thrown after the first byte is written.
		/// </summary>
		public static unsafe void WriteInt16(byte[] buffer, int offset, short value)
		{
			var tmp = (byte*)&value;
			buffer[offset+0] = tmp[0]; 
			buffer[offset+1] = tmp[1]; 
		}
	}
}
