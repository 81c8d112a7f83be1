namespace Photon.SocketServer.Rpc.Protocols.GpBinaryByte
{
    /// <summary>
    /// Type codes of the GpBinary 1.6 protocol; each value on the wire starts with one of them.
    /// </summary>
    internal enum GpType : byte
    {
        Unknown = 0,
        Null = 1,
        Boolean = 2,
        Byte = 3,
        Short = 4,
        Integer = 5,
        Long = 6,
        Float = 7,
        Double = 8,
        String = 9,
        Hashtable = 10,
        Dictionary = 11,
        ByteArray = 12,
        IntegerArray = 13,
        StringArray = 14,
        ObjectArray = 15,
        Array = 16,
        EventData = 17,
        OperationRequest = 18,
        OperationResponse = 19,
        DisconnectMessage = 20,
        Custom = 21,
    }
}
