/*
 * Holds per-peer rate counters sized from an InboundController's limits. There is one ContextItem
 * per operation in the controller's range, plus two peer-wide counters for message count and
 * message data. A counter is only created when its matching limit is positive; otherwise it stays
 * null.
 */
namespace Photon.SocketServer.Diagnostics
{
    using System;
    using Photon.SocketServer.Rpc.Protocols;

    /// <summary>
    /// Per peer meta data used runtime
    /// </summary>
    public class PeerMetaDataContext
    {
        /// <summary>
        /// Every counter here uses an 8000 ms window split into 4 steps. Each slot covers 2000 ms,
        /// so old traffic leaves the total in 2000 ms chunks.
        /// </summary>
        public const int MeasurementInterval = 8000;
        public const int StepsCount = 4;

        public PeerMetaDataContext(InboundController controller)
        {
            // With OpsRangeLen 0 the array stays null, and any GetContextItem call throws
            // NullReferenceException.
            if (controller.OpsRangeLen != 0)
            {
                this.operationCounters = new ContextItem[controller.OpsRangeLen];
                for (int i = 0; i < controller.OpsRangeLen; i++)
                {
                    // The ref local writes the counters straight into the array element; assigning
                    // to a copy of the struct would be lost.
                    ref var item = ref this.operationCounters[i];
                    InboundController.OperationSettings settings = controller.Operations[i];
                    // A MsgRate or DataRate of 0 or less leaves the counter null, so callers must
                    // null-check it before counting.
                    item.MsgRateCounter = settings.MsgRate > 0 ? new TimeIntervalCounterLF(TimeSpan.FromMilliseconds(MeasurementInterval), StepsCount) : null;
                    item.DataRateCounter = settings.DataRate > 0 ? new TimeIntervalCounterLF(TimeSpan.FromMilliseconds(MeasurementInterval), StepsCount) : null;
                }
            }
            if (controller.GpMessagesRate > 0)
            {
                this.MessagesRateCounter = new TimeIntervalCounterLF(TimeSpan.FromMilliseconds(MeasurementInterval), StepsCount);
            }
            if (controller.GpMessagesDataRate > 0)
            {
                this.MessagesDataRateCounter = new TimeIntervalCounterLF(TimeSpan.FromMilliseconds(MeasurementInterval), StepsCount);
            }
        }

        public TimeIntervalCounterLF MessagesRateCounter { get; }
        public TimeIntervalCounterLF MessagesDataRateCounter { get; }

        /// <summary>
        /// Returns a reference to the array slot, so changes the caller makes to MaxOpSize or the
        /// counters persist. idx must lie in 0..OpsRangeLen-1.
        /// </summary>
        public ref ContextItem GetContextItem(in int idx) => ref this.operationCounters[idx];

        public struct ContextItem
        {
            public int MaxOpSize { get; set; }
            public TimeIntervalCounterLF MsgRateCounter;
            public TimeIntervalCounterLF DataRateCounter;
        }

        private readonly ContextItem[] operationCounters;


    }
}
