using Photon.SocketServer.Rpc.Protocols;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    /// <summary>
    /// The diagnostic setup for serialization of data or operation contracts.
    /// Used as arg for all main serialization methods of all protocols.
    /// </summary>
    /// <remarks>
    /// Add the provided caches within this setup to the respective ones in the protocol, 
    /// otherwise those protocols won't be able to serialize (or deserialize if used as recv filter via <see cref="InboundController"/>) any
    /// custom types registered with this setup.
    /// Becomes invalid once disposed.
    /// </remarks>
    public readonly ref struct SerializeSetup
    {
        /// <summary>
        /// A custom type cache owned by the setup object.
        /// </summary>
        public readonly CustomTypeCache PrivateCustomTypeCache;
        /// <summary>
        /// The operation controller passed to the setup argument for serialization if any, or null.
        /// </summary>
        public readonly InboundController InboundController;

        /// <summary>
        /// For diagnostics or if custom type cache need to be overridden by protocol.
        /// </summary>
        /// <param name="cache">Must not be null.</param>
        /// <param name="controller">Can be null.</param>
        public SerializeSetup(CustomTypeCache cache, InboundController controller = null) {
            // As a readonly ref struct the setup lives only on the stack and cannot be boxed,
            // stored in a class field or captured, so it never outlives the call it is passed to.
            // The cache is stored as given and must be non-null.
            this.PrivateCustomTypeCache = cache;
            // Null when the caller omits it.
            this.InboundController = controller;
        }
    }
}
