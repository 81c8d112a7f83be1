/*
 * Carries the per-call state of one deserialization pass: the input bytes and current offset, the
 * type cache and inbound controller taken from the setup, the metadata being gathered, size limits
 * and an error slot. As a ref struct it can't be boxed or stored in a field of a class.
 */
using ExitGames.Logging;


namespace Photon.SocketServer.Rpc.Protocols
{
    public ref struct ReadContext
    {
        public readonly byte[] data;
        public readonly CustomTypeCache PrivateCustomTypeCache;
        public readonly InboundController InboundController;

        public int offset;


        public byte CustomTypeId { get; set; }
        public RequestMetaData MetaData;
        public ParameterMetaData ParamMetaData;
        public bool CollectSubTypesMetaData;
        public int ParameterMaxElementsCount;
        public int ParameterMaxSize;
        public short ErrorCode;
        public string ErrorMessage;

        public ReadContext(byte[] data, SerializeSetup setup, int offset)
        {
            this.data = data;
            this.PrivateCustomTypeCache = setup.PrivateCustomTypeCache;
            // Falls back to the shared Protocol controller when the setup supplies none.
            this.InboundController = setup.InboundController ?? Protocol.InboundController;
            this.offset = offset;
            this.CustomTypeId = 0;
            this.MetaData = new RequestMetaData();
            this.ParamMetaData = null;
            this.CollectSubTypesMetaData = false;
            // Both limits start at int.MaxValue, so nothing is capped until a caller lowers them.
            this.ParameterMaxElementsCount = int.MaxValue;
            this.ParameterMaxSize = int.MaxValue;
            this.ErrorCode = 0;
            this.ErrorMessage = string.Empty;
        }
    }
}
