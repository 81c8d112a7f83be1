/*
 * Stateless IOperationHandler that ignores disconnects and answers every operation request with a
 * null response; the one shared Instance can be handed to any number of peers.
 */
namespace Photon.SocketServer.Rpc
{
    internal sealed class OperationHandlerDisabled : IOperationHandler
    {
        public static readonly OperationHandlerDisabled Instance = new OperationHandlerDisabled();

        #region IOperationHandler Members

        void IOperationHandler.OnDisconnect(PeerBase peer)
        {
        }

        OperationResponse IOperationHandler.OnOperationRequest(PeerBase peer, OperationRequest operationRequest, SendParameters sendParameters)
        {
            return null;
        }

        #endregion
    }
}
