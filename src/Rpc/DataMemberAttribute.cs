using System;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    /// <summary>
    /// Maps a member/property to a unique key in a container (array or dictionary).
    /// Simple types are mapped to compact types (like Int32 to byte).
    /// </summary>
    public class DataMemberAttribute : Attribute
    {
        /// <summary>
        /// Serialization key.
        /// </summary>
        public byte Code { get; set; }

        /// <summary>
        /// Serialization name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Optional values are not serialized if null.
        /// Otherwise a serialization exception is thrown.
        /// </summary>
        public bool IsOptional { get; set; }
    }
}
