using Photon.SocketServer.Rpc.Protocols;
using System;

#nullable disable

namespace Photon.SocketServer.Rpc.ValueTypes
{
    /// <summary>
    /// A container for raw custom data in the JSON and MsgPack protocols.
    /// Use this to wrap incoming or outgoing custom values, if the client has no suitable custom type registered (or if desired for another reason).
    /// The accompanying custom type code can be used to check the value's origin or target type or allows to retrieve the custom type through a cache.
    /// </summary>
    /// <remarks>
    /// Using <see cref="SocketServer.Rpc.Protocols.Internal.ProtocolHelper.CreateCustomValueType"/> this data is serialized and deserialized correctly in any fashion,
    /// i.e. it can be wrapped within an <code>object[]</code> as well as a <code>object[,]</code>, <code>Dictionary{string, object}</code>, etc.
    /// <see cref="RawCustomArray"/>
    /// </remarks>
    public sealed class RawCustomValue : IEquatable<RawCustomValue>
    {
        /// <summary>
        /// The array is kept as passed, not copied, so later changes by the caller show through
        /// Data. Both properties stay settable, so equality can change after construction.
        /// </summary>
        public RawCustomValue(byte code, byte[] data)
        {
            this.Code = code;
            this.Data = data;
        }

        /// <summary>
        /// The type code associated with the (de)serialized data, see <see cref="CustomTypeAttribute"/>.
        /// </summary>
        public byte Code { get; set; }

        /// <summary>
        /// The (de)serialized raw custom type data, e.g. as binary.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Tells whether an equal object may behave differently regarding deserialization.
        /// </summary>
        /// <param name="other">Another object of this type to compare to this.</param>
        /// <returns>True if both objects are equal.</returns>
        public bool Equals(RawCustomValue other)
        {
            // Content equality: same code and the same bytes. Requires other and both Data arrays
            // to be non-null. E.g. code 5 with {1,2,3} equals code 5 with {1,2,3}, but not code 6
            // with the same bytes.
            if (other.Code != this.Code)
                return false;

            // Comparing lengths first keeps the index loop inside other.Data.
            if (other.Data.Length != this.Data.Length)
                return false;

            for (int i = 0; i < this.Data.Length; i++)
            {
                if (other.Data[i] != this.Data[i])
                    return false;
            }

            return true;
        }
    }
}
