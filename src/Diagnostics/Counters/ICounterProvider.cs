namespace Photon.SocketServer.Diagnostics.Counters
{
    using System.Diagnostics;

    /// <summary>
    /// Creates the counters of one wrapper type for a counter manager.
    /// </summary>
    public interface ICounterProvider
    {
        object CreateFakeCounter();

        object CreateCounter(PerfCounterAttribute counterAttribute, PerfCounterCategoryAttribute categoryAttribute, string instanceName, bool touch);

        CounterCreationDataCollection GetCounterCreationData(PerfCounterAttribute attribute);
    }

    /// <summary>
    /// Ordered: a level below Write cannot create categories.
    /// </summary>
    public enum CountersPermissionLevels
    {
        None = 0,
        Read = 1,
        Write = 2,
    }
}
