namespace Photon.SocketServer.Rpc.Protocols.GpBinaryV18
{
    /// <summary>
    /// Type codes of the GpBinary 1.8 protocol. Every plain code is below 64; Array (64) is a bit
    /// that marks a typed array of the element code it is ORed with. Codes 128..227 are custom
    /// types 0..99 folded into the type byte. The writer and the reader name some codes
    /// differently; those names are equal here.
    /// </summary>
    internal enum GpTypeV18 : byte
    {
        Unknown = 0,
        Boolean = 2,
        Byte = 3,
        Short = 4,
        Float = 5,
        Double = 6,
        String = 7,
        Null = 8,
        CompressedInt = 9,
        CompressedLong = 10,

        /// <summary>A non-negative int in one byte; the code after it holds the negative one.</summary>
        Int1 = 11,
        Int1_ = 12,
        Int2 = 13,
        Int2_ = 14,
        L1 = 15,
        L1_ = 16,
        L2 = 17,
        L2_ = 18,
        Custom = 19,
        Dictionary = 20,
        Hashtable = 21,
        ObjectArray = 23,
        OperationRequest = 24,
        OperationResponse = 25,
        EventData = 26,
        BooleanFalse = 27,
        BooleanTrue = 28,
        ShortZero = 29,
        IntZero = 30,
        LongZero = 31,
        FloatZero = 32,
        DoubleZero = 33,
        ByteZero = 34,

        Array = 64,
        BooleanArray = Boolean | Array,
        ByteArray = Byte | Array,
        ShortArray = Short | Array,
        FloatArray = Float | Array,
        DoubleArray = Double | Array,
        StringArray = String | Array,
        CompressedIntArray = CompressedInt | Array,
        CompressedLongArray = CompressedLong | Array,
        CustomTypeArray = Custom | Array,
        DictionaryArray = Dictionary | Array,
        HashtableArray = Hashtable | Array,

        // The writer's names.
        Byte0 = ByteZero,
        Short0 = ShortZero,
        Float0 = FloatZero,
        Double0 = DoubleZero,
        CompressedInt0 = IntZero,
        CompressedLong0 = LongZero,
        CompressedIntByte = Int1,
        CompressedIntShort = Int2,
        CompressedLongByte = L1,
        CompressedLongShort = L2,
        TypedArray = CustomTypeArray,
    }

    internal static class ByteReaderConstV18
    {
        /// <summary>
        /// Recursion depth at which the reader stops. The reader counts up to three steps per
        /// nesting level, so this admits the nesting that the writer allows.
        /// </summary>
        public const int MaxDepthLimit = 3 * GlobalProtocolTraits.MAX_DEPTH;

        public const byte SlimCustomFirstTypeCode = 128;

        /// <summary>
        /// First code past the slim custom types (custom codes 0..99).
        /// </summary>
        public const byte SlimCustomLimitTypeCode = 228;
    }

    /// <summary>
    /// Error codes that the V18 reader leaves in <see cref="ReadContext.ErrorCode"/>.
    /// </summary>
    internal static class PhotonErrorCodes
    {
        /// <summary>
        /// A parameter is over its element count or size limit (between the operation limit codes
        /// -35..-38 and the message limit codes -40..-43 of <see cref="InboundController"/>).
        /// </summary>
        public const short OperationParameterMaxElementsExceeded = -39;

        public const short FailedToReadOperationRequestFromPeer = ErrorCode.InvalidOperationParameter;
    }
}
