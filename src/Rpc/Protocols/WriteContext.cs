/*
 * Carries per-call state for serialization: the output stream, the private custom type cache from
 * the setup, a scratch buffer, and the value type and custom type info of what is being written.
 */
using System;
using System.IO;

namespace Photon.SocketServer.Rpc.Protocols
{
    public ref struct WriteContext
    {
        public readonly byte[] buffer;
        public readonly Stream stream;
        public readonly CustomTypeCache privateCustomTypeCache;
        public bool writeCustomTypeId;

        public CustomTypeInfo CustomTypeInfo { get; set; }

        public Type ValueType { get; set; }

        public WriteContext(Stream stream, SerializeSetup setup, int buffLen = 16)
        {
            // A fresh scratch array of buffLen bytes, 16 by default, is allocated for each
            // context.
            this.buffer = new byte[buffLen];
            this.stream = stream;
            this.privateCustomTypeCache = setup.PrivateCustomTypeCache;
            this.ValueType = null;
            this.CustomTypeInfo = null;
            this.writeCustomTypeId = false;
        }
    }
}
