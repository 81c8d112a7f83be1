using System;

namespace Photon.SocketServer.Rpc.Reflection
{
    /// <summary>
    /// Marker to identify the methods of an <see cref="OperationHandler"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class OperationAttribute : Attribute
    {
        /// <summary>
        /// The code of the operation.
        /// </summary>
        public byte OperationCode { get; set; }
    }
}
