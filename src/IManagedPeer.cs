namespace Photon.SocketServer
{
    using PhotonHostRuntimeInterfaces;

    /// <summary>
    /// The object that the application stores as a native connection's user data; the native
    /// callbacks of that connection go to it.
    /// </summary>
    internal interface IManagedPeer
    {
        bool Application_OnDisconnect(DisconnectReason reasonCode, string reasonDetail, int rtt, int rttVariance, int numFailures);

        void Application_OnReceive(byte[] data, SendParameters sendParameters, int rtt, int rttVariance, int numFailures);

        void Application_OnSendBufferEmpty();
    }
}
