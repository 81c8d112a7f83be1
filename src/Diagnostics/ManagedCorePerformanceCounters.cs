/*
 * Declares process-wide counters for the managed core as static wrapper fields. Each field is
 * tagged with a PerfCounter attribute giving its name, Windows counter type, description and
 * category. The class-level PerfCounterCategory attribute names the same category and sets Process
 * instance lifetime. No field has an initializer here; the static constructor hands over to
 * InitializeWithDefaults from PerfCounterManagerBase<ManagedCorePerformanceCounters>.
 */
namespace Photon.SocketServer.Diagnostics
{
    using System.Diagnostics;
    using Photon.SocketServer.Diagnostics.Counters;
    using Photon.SocketServer.Diagnostics.Counters.Wrappers;

    /// <summary>
    /// The literal repeats the CategoryName constant below. The two are separate strings, so
    /// renaming one does not change the other.
    /// </summary>
    [PerfCounterCategory("Photon Managed Core", PerformanceCounterInstanceLifetime.Process, "")]
    public class ManagedCorePerformanceCounters : PerfCounterManagerBase<ManagedCorePerformanceCounters>
    {
        /// <summary>
        /// Performance Counter category for platform core counters.
        /// </summary>
        private const string CategoryName = "Photon Managed Core";
        
        /// <summary>
        /// Performance Counter Objects
        /// </summary>
        [PerfCounter("Managed Peers", PerformanceCounterType.NumberOfItems32, "Amount of Managed Peers created by photon applications", CategoryName)]
        internal static PerformanceCounterWrapper ManagedPeers;

        /// <summary>
        /// These attributes use the constructor without a lifetime argument, so CounterLifetime
        /// stays null. Per the attribute's own documentation, the category's Process lifetime then
        /// applies.
        /// </summary>
        [PerfCounter("Web Sockets Managed Peers", PerformanceCounterType.NumberOfItems32, "Amount of Web socket Managed Peers created by photon applications", CategoryName)]
        internal static PerformanceCounterWrapper WSManagedPeers;
        
        [PerfCounter("User Peers", PerformanceCounterType.NumberOfItems32, "Amount of User Peers created by Photon applications", CategoryName)]
        internal static PerformanceCounterWrapper Peers;
        
        [PerfCounter("S2S Peers", PerformanceCounterType.NumberOfItems32, "Amount of S2S Peers created by Photon applications", CategoryName)]
        internal static PerformanceCounterWrapper S2SPeers;
        
        [PerfCounter("Open OnInit", PerformanceCounterType.NumberOfItems32, "Amount of calls to OnInit without OnDisconnect", CategoryName)]
        internal static PerformanceCounterWrapper OpenOnInits;

        [PerfCounter("RejectedPeers", PerformanceCounterType.NumberOfItems32, "How many rejected peers are still connected", CategoryName)]
        internal static PerformanceCounterWrapper RejectedPeers;

        /// <summary>
        /// NumberOfItems32 is a raw count that is read as its current value, not turned into a
        /// rate.
        /// </summary>
        [PerfCounter("InNativeSend", PerformanceCounterType.NumberOfItems32, "How many native peer.Send calls are executed", CategoryName)]
        internal static PerformanceCounterWrapper InNativeSend;

        [PerfCounter("InNativeBroadcastEvent", PerformanceCounterType.NumberOfItems32, "How many native BroadcastEvent calls are executed", CategoryName)]
        internal static PerformanceCounterWrapper InNativeBroadcast;

        [PerfCounter("InNativeDisconnect", PerformanceCounterType.NumberOfItems32, "How many native peer.Disconnect calls are executed", CategoryName)]
        internal static PerformanceCounterWrapper InNativeDisconnect;

        [PerfCounter("InNativeAbortConnection", PerformanceCounterType.NumberOfItems32, "How many native peer.AbortConnection calls are executed", CategoryName)]
        internal static PerformanceCounterWrapper InNativeAbortConnection;

        [PerfCounter("InNativeFlush", PerformanceCounterType.NumberOfItems32, "How many native peer.Flush calls are executed", CategoryName)]
        internal static PerformanceCounterWrapper InNativeFlush;

        /// <summary>
        /// This is the only timer counter in the class. It uses AverageTimer32 and is held in an
        /// AverageCounterWrapper, unlike the NumberOfItems32 counts held in
        /// PerformanceCounterWrapper.
        /// </summary>
        [PerfCounter("BroadcastEventET", PerformanceCounterType.AverageTimer32, "Execution time of BroadcastEvent call", CategoryName)]
        internal static AverageCounterWrapper BroadcastET;

        /// <summary>
        /// A static constructor runs once, before any static member of the class is first accessed.
        /// InitializeWithDefaults has therefore already run when code first reads ManagedPeers or
        /// any other counter field.
        /// </summary>
        static ManagedCorePerformanceCounters()
        {
            InitializeWithDefaults();
        }
    }
}
