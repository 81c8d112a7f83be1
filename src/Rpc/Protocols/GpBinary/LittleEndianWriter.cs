/*
 * Encodes 16-bit integers, floats and doubles into a caller-supplied buffer at a given offset,
 * copying each value's bytes in the machine's native order in the same layout the reader decodes.
 * The array methods write elements one after another at a fixed stride and leave offset tracking
 * to the caller.
 */
namespace Photon.SocketServer.Rpc.Protocols.GpBinary
{
	internal static class LittleEndianWriter
	{
		public static unsafe void WriteInt16(byte[] buffer, int offset, short value)
		{
			// Copies the two bytes of the value's own memory through indexed array writes, so each
			// target index is bounds-checked.
			var tmp = (byte*)&value;
			buffer[offset+0] = tmp[0]; 
			buffer[offset+1] = tmp[1]; 
		}

		public static unsafe void WriteSingle(byte[] buffer, int offset, float value)
		{
			// The buffer needs at least 4 bytes from offset, since the pinned pointer is written
			// as a whole float.
			fixed (byte* ptr = &buffer[offset])
			*((float*)ptr) = value;
		}

		public static unsafe void WriteDouble(byte[] buffer, int offset, double value)
		{
			fixed (byte* ptr = &buffer[offset])
			*((double*)ptr) = value;
		}

		/// <summary>
		/// Writes 2 * values.Length bytes; the caller advances its own offset.
		/// </summary>
		public static void WriteInt16Array(byte[] buffer, int offset, short[] values)
		{
			for (int i = 0; i < values.Length; i++)
			{
				WriteInt16(buffer, offset + 2 * i, values[i]);
			}
		}

		public static void WriteSingleArray(byte[] buffer, int offset, float[] values)
		{
			// Element i lands at offset + 4 * i, so the call fills 4 * values.Length bytes, and an
			// empty array writes nothing.
			for (int i = 0; i < values.Length; i++)
			{
				WriteSingle(buffer, offset + 4 * i, values[i]);
			}
		}

		public static void WriteDoubleArray(byte[] buffer, int offset, double[] values)
		{
			// Uses a stride of 8 bytes per double, filling 8 * values.Length bytes from offset.
			for (int i = 0; i < values.Length; i++)
			{
				WriteDouble(buffer, offset + 8 * i, values[i]);
			}
		}
	}
}
