/*
 * Describes one custom type for serialization: its Type, the byte code that identifies it, and the
 * functions that turn an instance into bytes and back. The constructor sets all four readonly
 * fields.
 */
using System;

namespace Photon.SocketServer.Rpc.Protocols
{
    public class CustomTypeInfo
    {
        public readonly byte Code;

        public readonly Func<Object, byte[]> SerializeFunction;

        public readonly Func<byte[], object> DeserializeFunction;

        public readonly Type Type;

        public CustomTypeInfo(Type type,
            byte code,
            Func<object, byte[]> serializeFunction,
            Func<byte[], object> deserializeFunction)
        {
            this.Type = type;
            this.Code = code;
            this.SerializeFunction = serializeFunction;
            this.DeserializeFunction = deserializeFunction;
        }
    }
}
