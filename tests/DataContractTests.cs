/*
 * Checks how Operation binds request parameters to members by their DataMember codes, for fields
 * as well as properties. When a required member is missing, the operation is invalid and the error
 * names that member.
 */
namespace Photon.SocketServer.Tests
{
    using System.Collections.Generic;

    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;

    using Xunit;

    public class DataContractTests
    {
        private class JoinOperation : Operation
        {
            public JoinOperation(OperationRequest request)
                : base(GpBinaryByteProtocolV18.Instance, request)
            {
            }

            [DataMember(Code = 1)]
            public string Name { get; set; }

            [DataMember(Code = 2)]
            public int Count = -1;

            [DataMember(Code = 3, IsOptional = true)]
            public byte[] Token { get; set; }
        }

        [Fact]
        public void MapsParametersAndReportsMissingRequiredMember()
        {
            // Parameter 2 is sent as a byte while Count is an int; the test expects it to bind as
            // 5.
            var operation = new JoinOperation(new OperationRequest(7, new Dictionary<byte, object> { [1] = "room", [2] = (byte)5 }));
            Assert.True(operation.IsValid, operation.GetErrorMessage());
            Assert.Equal((7, "room", 5), (operation.Code, operation.Name, operation.Count));
            Assert.Null(operation.Token);

            // Code 3 is present and optional, but code 1 is missing, so the operation is invalid.
            operation = new JoinOperation(new OperationRequest(7, new Dictionary<byte, object> { [2] = 5, [3] = new byte[1] }));
            Assert.False(operation.IsValid);
            Assert.Contains("1 (Name)", operation.GetErrorMessage());
        }
    }
}
