using System;
using System.Collections;

#nullable disable

namespace Photon.SocketServer.Rpc.ValueTypes
{
    /// <summary>
    /// A container for raw custom data in the JSON and MsgPack protocols.
    /// Use this to wrap incoming or outgoing custom value arrays, if the client has no suitable custom type registered (or if desired for another reason).
    /// The accompanying custom type code can be used to check the value's origin or target type or allows to retrieve the custom type through a cache.
    /// </summary>
    /// <remarks>
    /// Using <see cref="SocketServer.Rpc.Protocols.Internal.ProtocolHelper.CreateCustomValueType"/> this data is serialized and deserialized correctly in any fashion,
    /// i.e. it can be wrapped within an <code>object[][]</code> as well as a <code>object[,][]</code>, <code>Dictionary{string, object[][]}</code>, etc.
    /// <see cref="RawCustomValue"/>
    /// </remarks>
    public sealed class RawCustomArray : IEnumerable, IEquatable<RawCustomArray>
    {
        /// <summary>
        /// The type code associated with the (de)serialized data, see <see cref="CustomTypeAttribute"/>.
        /// </summary>
        public readonly byte Code;

        /// <summary>
        /// One byte[] per custom value; slots stay null until assigned through the indexer.
        /// </summary>
        private readonly byte[][] data;

        /// <summary>
        /// Constructor to create a new raw custom array wrapper for a custom value array of a count for incoming or at least known value.
        /// </summary>
        /// <param name="code">Custom type code of contained custom value.</param>
        /// <param name="count">Number of custom values contained within the wrapper.</param>
        public RawCustomArray(byte code, int count)
        {
            Code = code;
            // Length is fixed here; a negative count throws OverflowException.
            data = new byte[count][];
        }

        /// <summary>
        /// Returns the number of custom values embedded.
        /// </summary>
        public int Length => data.Length;

        /// <summary>
        /// Returns the data for the custom value at the given index.
        /// </summary>
        /// <param name="i">Array index.</param>
        /// <returns>Raw data contained in wrapper.</returns>
        public byte[] this[int i]
        {
            // Indexes outside 0..Length-1 throw IndexOutOfRangeException.
            get { return data[i]; }
            set { data[i] = value; }
        }

        /// <summary> 
        /// Gets an enumerator that provides access to the embedded raw data.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // Yields each byte[] slot in order, including null slots never assigned.
            return data.GetEnumerator();
        }

        /// <summary>
        /// Tells whether an equal object may behave differently regarding deserialization.
        /// </summary>
        /// <param name="other">Another object of this type to compare to this.</param>
        /// <returns>True if both objects are equal.</returns>
        public bool Equals(RawCustomArray other)
        {
            // Content equality: same code, same count, and every slot equal byte for byte.
            // Requires other and every slot on both sides to be non-null. E.g. code 3 with {{1,2}}
            // equals code 3 with {{1,2}} but not {{1,2,0}}.
            if (other.Code != this.Code)
                return false;

            if (other.Length != this.Length)
                return false;

            for (int i = 0; i < this.Length; i++)
            {
                // Comparing lengths first keeps the inner loop inside other[i].
                if (other[i].Length != this[i].Length)
                    return false;

                for (int j = 0; j < this[i].Length; j++)
                {
                    if (other[i][j] != this[i][j])
                        return false;
                }
            }

            return true;
        }
    }
}
