/*
 * Decodes primitive values and arrays from a byte buffer at a caller-held position, reinterpreting
 * the bytes through pointers in the machine's native byte order. Each Try method first checks that
 * enough bytes remain. On success it advances pos by the bytes consumed; on failure it leaves pos
 * unchanged and returns false with a default or null value. The overloads with an object out
 * parameter box the result so callers can handle every type through one signature, and many of
 * them simply forward to the typed overload. ReadInt16 and ReadInt2 only peek: they take pos by
 * value and never move it.
 */
using System;

namespace Photon.SocketServer.Rpc.Protocols.GpBinary
{
	internal class LittleEndianReader
	{
		/// <summary>
		/// Any nonzero byte reads as true; exactly one byte is consumed.
		/// </summary>
		public static bool TryReadBoolean(byte[] buf, ref int pos, out object value)
		{
			if (pos >= buf.Length)
			{
				value = false;
				return false;
			}

			value = buf[pos++] != 0;
			return true;
		}

		public static bool TryReadByte(byte[] buf, ref int pos, out byte value)
		{
			if (pos >= buf.Length)
			{
				value = 0;
				return false;
			}

			value = buf[pos++];
			return true;
		}

		public static bool TryReadByte(byte[] buf, ref int pos, out object value)
		{
			if (pos >= buf.Length)
			{
				value = (byte)0;
				return false;
			}

			value = buf[pos++];
			return true;
		}

		/// <summary>
		/// Reads the two bytes at pos as a signed 16-bit value with no length test, so the caller
		/// must ensure pos + 2 &lt;= buf.Length.
		/// </summary>
		public static unsafe short ReadInt16(byte[] buf, int pos)
		{
			fixed (byte* ptr = &buf[pos])
				return *(((short*)ptr));
		}

		/// <summary>
		/// Reads the two bytes at pos as an unsigned 16-bit value widened to int, giving 0..65535;
		/// for bytes FF FF it returns 65535 where ReadInt16 returns -1.
		/// </summary>
		public static unsafe int ReadInt2(byte[] buf, int pos)
		{
			fixed (byte* ptr = &buf[pos])
				return *(((ushort*)ptr));
		}

		public static unsafe bool TryReadInt16(byte[] buf, ref int pos, out object value)
		{
			// Written as pos > Length - 2 rather than pos + 2 > Length so the sum cannot overflow
			// near int.MaxValue; with Length 5, pos 3 passes and pos 4 fails.
			if (pos > buf.Length - 2)
			{
				value = (short)0;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((short*)ptr);
			pos += 2;
			return true;
		}

		public static unsafe bool TryReadInt32(byte[] buf, ref int pos, out int value)
		{
			if (pos > buf.Length - 4)
			{
				value = 0;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((int*)ptr);
			pos += 4;
			return true;
		}

		public static unsafe bool TryReadInt32(byte[] buf, ref int pos, out object value)
		{
			if (pos > buf.Length - 4)
			{
				// Boxes an int zero, matching the type produced on success.
				value = 0;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((int*)ptr);
			pos += 4;
			return true;
		}

		public static unsafe bool TryReadInt64(byte[] buf, ref int pos, out long value)
		{
			if (pos > buf.Length - 8)
			{
				value = 0L;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((long*)ptr);
			pos += 8;
			return true;
		}

		public static unsafe bool TryReadInt64(byte[] buf, ref int pos, out object value)
		{
			if (pos > buf.Length - 8)
			{
				value = 0L;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((long*)ptr);
			pos += 8;
			return true;
		}

		public static unsafe bool TryReadSingle(byte[] buf, ref int pos, out float value)
		{
			if (pos > buf.Length - 4)
			{
				value = 0.0f;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((float*)ptr);
			pos += 4;
			return true;
		}

		/// <summary>
		/// Boxing wrapper; on failure pos is untouched because the typed overload advances only
		/// after a successful read.
		/// </summary>
		public static bool TryReadSingle(byte[] buf, ref int pos, out object value)
		{
			float val;
			if (TryReadSingle(buf, ref pos, out val))
			{
				value = val;
				return true;
			}
			
			value = 0.0f;
			return false;
		}

		/// <summary>
		/// Has no access modifier, so it is private and reached only through the object overload
		/// below.
		/// </summary>
		static unsafe bool TryReadDouble(byte[] buf, ref int pos, out double value)
		{
			if (pos > buf.Length - 8)
			{
				value = 0.0;
				return false;
			}

			fixed (byte* ptr = &buf[pos])
			value = *((double*)ptr);
			pos += 8;
			return true;
		}

		public static bool TryReadDouble(byte[] buf, ref int pos, out object value)
		{
			double val;
			if (TryReadDouble(buf, ref pos, out val))
			{
				value = val;
				return true;
			}
			
			value = 0.0;
			return false;
		}

		public static bool TryReadByteArray(byte[] buf, ref int pos, int count, out byte[] value)
		{
			// count < 0 is tested first so a negative count cannot slip past the subtraction test;
			// with Length 10, pos 8 and count 3, 8 > 7 fails, while count 0 yields an empty array
			// even when pos equals Length.
			if (count < 0 || pos > buf.Length - count)
			{
				value = null;
				return false;
			}
			
			value = new byte[count];
			Buffer.BlockCopy(buf, pos, value, 0, count);
			pos += count;
			return true;
		}

		public static bool TryReadByteArray(byte[] buf, ref int pos, int count, out object value)
		{
			byte[] val;
			if (!TryReadByteArray(buf, ref pos, count, out val))
			{
				value = null;
				return false;
			}
			
			value = val;
			return true;
		}

		public static unsafe bool TryReadInt16Array(byte[] buf, ref int pos, int count, out short[] value)
		{
			// Returned before the bounds test because &buf[pos] and &value[0] would both throw on
			// an empty range; pos is neither checked nor moved here.
			if (count == 0)
			{
				value = new short[0];
				return true;
			}

			// don't let arrays that use more than int.MaxValue bytes get created
			if (count < 0 || pos > buf.Length || count > (buf.Length - pos) / 2)
			{
				value = null;
				return false;
			}

			// Cannot overflow, since the test above caps count at (Length - pos) / 2; for example
			// Length 10 and pos 3 allow at most 3 elements, or 6 bytes.
			int byteCount = count * 2;

			value = new short[count];
			fixed (byte* pin = &buf[pos])
			fixed (short* pout = &value[0])
			{
				// The source is reinterpreted as shorts, so element i comes from bytes pos + 2i
				// and pos + 2i + 1.
				var ip = (short*)pin;
				for (int i = 0; i < count; i++)
				{
					pout[i] = ip[i];
				}
			}
			
			pos += byteCount;
			return true;
		}

		/// <summary>
		/// Forwards the typed result unchanged: value is null on failure and an empty array for
		/// count 0.
		/// </summary>
		public static bool TryReadInt16Array(byte[] buf, ref int pos, int count, out object value)
		{
			short[] val;
			var res = TryReadInt16Array(buf, ref pos, count, out val);
			value = val;
			return res;
		}

		public static unsafe bool TryReadInt32Array(byte[] buf, ref int pos, int count, out int[] value)
		{
			if (count == 0)
			{
				value = new int[0];
				return true;
			}

			// Dividing the remaining bytes by 4 instead of multiplying count keeps the test free
			// of overflow, and pos > buf.Length is checked first so the remainder is never
			// negative.
			if (count < 0 || pos > buf.Length || count > (buf.Length - pos) / 4)
			{
				value = null;
				return false;
			}

			// The shift by 2 equals count * 4, which is within range because of the check above.
			int byteCount = count << 2;

			value = new int[count];
			fixed (byte* pin = &buf[pos])
			fixed (int* pout = &value[0])
			{
				var ip = (int*)pin;
				for (int i = 0; i < count; i++)
				{
					pout[i] = ip[i];
				}
			}
			
			pos += byteCount;
			return true;
		}

		public static bool TryReadInt32Array(byte[] buf, ref int pos, int count, out object value)
		{
			int[] val;
			var res = TryReadInt32Array(buf, ref pos, count, out val);
			value = val;
			return res;
		}

		public static unsafe bool TryReadInt64Array(byte[] buf, ref int pos, int count, out long[] value)
		{
			if (count == 0)
			{
				value = new long[0];
				return true;
			}

			// don't let arrays that use more than int.MaxValue bytes get created
			if (count < 0 || pos > buf.Length || count > (buf.Length - pos) / 8)
			{
				value = null;
				return false;
			}

			// At most Length - pos bytes, since count is capped by (Length - pos) / 8.
			int byteCount = count * 8;

			value = new long[count];
			fixed (byte* pin = &buf[pos])
			fixed (long* pout = &value[0])
			{
				var ip = (long*)pin;
				for (int i = 0; i < count; i++)
				{
					pout[i] = ip[i];
				}
			}
			
			pos += byteCount;
			return true;
		}

		public static bool TryReadInt64Array(byte[] buf, ref int pos, int count, out object value)
		{
			long[] val;
			var res = TryReadInt64Array(buf, ref pos, count, out val);
			value = val;
			return res;
		}

		public static unsafe bool TryReadSingleArray(byte[] buf, ref int pos, int count, out float[] value)
		{
			if (count == 0)
			{
				value = new float[0];
				return true;
			}

			// don't let arrays that use more than int.MaxValue bytes get created
			if (count < 0 || pos > buf.Length || count > (buf.Length - pos) / 4)
			{
				value = null;
				return false;
			}

			// The shift by 2 equals count * 4.
			int byteCount = count << 2;

			value = new float[count];
			fixed (byte* pin = &buf[pos])
			fixed (float* pout = &value[0])
			{
				var ip = (float*)pin;
				for (int i = 0; i < count; i++)
				{
					pout[i] = ip[i];
				}
			}
			
			pos += byteCount;
			return true;
		}

		public static bool TryReadSingleArray(byte[] buf, ref int pos, int count, out object value)
		{
			float[] val;
			var res = TryReadSingleArray(buf, ref pos, count, out val);
			value = val;
			return res;
		}

		public static unsafe bool TryReadDoubleArray(byte[] buf, ref int pos, int count, out double[] value)
		{
			if (count == 0)
			{
				value = new double[0];
				return true;
			}

			// don't let arrays that use more than int.MaxValue bytes get created
			if (count < 0 || pos > buf.Length || count > (buf.Length - pos) / 8)
			{
				value = null;
				return false;
			}

			// The shift by 3 equals count * 8.
			int byteCount = count << 3;

			value = new double[count];
			fixed (byte* pin = &buf[pos])
			fixed (double* pout = &value[0])
			{
				var ip = (double*)pin;
				for (int i = 0; i < count; i++)
				{
					pout[i] = ip[i];
				}
			}
			
			pos += byteCount;
			return true;
		}

		/// <summary>
		/// Like the other array wrappers, this yields null on failure.
		/// </summary>
		public static bool TryReadDoubleArray(byte[] buf, ref int pos, int count, out object value)
		{
			double[] val;
			var res = TryReadDoubleArray(buf, ref pos, count, out val);
			value = val;
			return res;
		}
	}
}
