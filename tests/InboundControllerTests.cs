/*
 * Exercises the inbound limits: operation code range and blocking, per-operation size, rate and
 * byte-rate limits, per-parameter element counts enforced while reading, and whole-message limits.
 * Each check runs against a `PeerMetaDataContext` built from the controller, which holds the
 * running counters. A fresh context therefore starts the counting over. Both helpers also assert
 * that success coincides with a zero code and an empty message.
 */
namespace Photon.SocketServer.Tests
{
    using System.Collections.Generic;

    using Photon.SocketServer.Diagnostics;
    using Photon.SocketServer.Rpc;
    using Photon.SocketServer.Rpc.Protocols;
    using Photon.SocketServer.Rpc.Protocols.GpBinaryV18;

    using Xunit;

    public class InboundControllerTests
    {
        /// <summary>
        /// Checks that a zero code with an empty message and success always go together, then
        /// returns the code for the test to compare.
        /// </summary>
        private static short Operation(InboundController controller, PeerMetaDataContext context, byte opCode, int size = 10)
        {
            var ok = controller.CheckOperationLimits(context, opCode, size, out var code, out var msg);
            Assert.Equal(ok, code == 0 && msg.Length == 0);
            return code;
        }

        private static short Message(InboundController controller, PeerMetaDataContext context, int size)
        {
            var ok = controller.CheckMessageLimits(context, size, out var code, out var msg);
            Assert.Equal(ok, code == 0 && msg.Length == 0);
            return code;
        }

        [Fact]
        public void OperationLimits()
        {
            // Codes 9 and 21 lie just outside the first two constructor arguments and are refused
            // with -37, the same code as the explicitly blocked 11.
            var controller = new InboundController(10, 20, 0, 5);
            controller.BlockOperation(11);
            // A size limit of 100: a size of 100 passes and a size of 101 gets -38.
            controller.SetupOperationLimits(12, new OperationLimits(100));
            controller.SetupOperationLimits(13, new OperationLimits(1000, 1));
            controller.SetupOperationLimits(14, new OperationLimits(1000, InboundController.Unlimited, 10));
            var context = new PeerMetaDataContext(controller);

            Assert.Equal(-37, Operation(controller, context, 9));
            Assert.Equal(-37, Operation(controller, context, 21));
            Assert.Equal(-37, Operation(controller, context, 11));
            Assert.Equal(0, Operation(controller, context, 12, 100));
            Assert.Equal(-38, Operation(controller, context, 12, 101));

            // Rates are counted per 8 s window and compared after dividing by 8.
            for (var i = 0; i < 15; i++)
            {
                // A rate of 1 allows 15 calls, since 15 / 8 = 1. The sixteenth is refused with
                // -35, since 16 / 8 = 2 exceeds 1.
                Assert.Equal(0, Operation(controller, context, 13));
            }

            Assert.Equal(-35, Operation(controller, context, 13));
            // A byte-rate limit of 10: 80 bytes give 80 / 8 = 10 and pass. Another 8 bytes make 88
            // / 8 = 11, which gets -36.
            Assert.Equal(0, Operation(controller, context, 14, 80));
            Assert.Equal(-36, Operation(controller, context, 14, 8));
        }

        [Fact]
        public void ParameterLimitStopsTheReader()
        {
            var controller = new InboundController(10, 20, 0, 5);
            // Operation 15 lies inside the allowed range, so only the parameter's element count
            // can refuse it.
            controller.SetupOperationParameter(15, 1, new ParameterData(InboundController.PROVIDE_SIZE, countLimit: 2));
            var protocol = GpBinaryByteProtocolV18.Instance;
            var data = protocol.SerializeOperationRequest(new OperationRequest(15, new Dictionary<byte, object> { [1] = new[] { 1, 2, 3 } }), default);

            // The three-element array breaks the count limit of 2 while the reader is still
            // parsing, and the parse returns -39.
            Assert.False(protocol.TryParseOperationRequest(data, 2, new SerializeSetup(CustomTypeCache.Instance, controller), out _, out var code, out _));
            Assert.Equal(-39, code);
        }

        [Fact]
        public void MessageLimits()
        {
            var controller = new InboundController();
            // Messages are limited to 100 bytes each and to a byte rate of 10. A message of 101
            // bytes gets -43. 80 bytes pass at 80 / 8 = 10, and 8 more give 11, which gets -41.
            controller.SetupMessagesLimits(new MessagesLimits(100, InboundController.Unlimited, 10));
            var context = new PeerMetaDataContext(controller);
            Assert.Equal(-43, Message(controller, context, 101));
            Assert.Equal(0, Message(controller, context, 80));
            Assert.Equal(-41, Message(controller, context, 8));

            controller.SetupMessagesLimits(new MessagesLimits(100, 1));
            // A new context resets the counters built up under the previous limits.
            context = new PeerMetaDataContext(controller);
            for (var i = 0; i < 15; i++)
            {
                Assert.Equal(0, Message(controller, context, 1));
            }

            // The same arithmetic as for operations: 15 / 8 = 1 passes, and the sixteenth message
            // gives 2, which gets -40.
            Assert.Equal(-40, Message(controller, context, 1));

            controller.SetupMessagesLimits(MessagesLimits.BlockMessages());
            // Blocking takes effect on the existing context, with -42, without creating a new one.
            Assert.Equal(-42, Message(controller, context, 1));
        }
    }
}
