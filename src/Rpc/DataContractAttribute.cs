using System;

#nullable disable

namespace Photon.SocketServer.Rpc
{
    /// <summary>
    /// Maps a class to data contract (key is position of class definition).
    /// The [DataMember(Code = XX)] attributes in this class are mapped accordingly.
    /// </summary>
    public class DataContractAttribute : Attribute
    {
    }
}
