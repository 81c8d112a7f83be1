#region using directives

using System.Diagnostics;
using ExitGames.Logging;

#endregion

namespace Photon.SocketServer.Diagnostics.Counters.Wrappers
{
	/// <summary>
	/// Wrapper for custom counter holding 
	/// average of something (time counter with its base counter)
	/// </summary>
	public class AverageCounterWrapper : ICounterProvider
	{
		#region Fields

		/// <summary>
		/// Both counters are null in fake instances and in the provider instance held by the
		/// manager.
		/// </summary>
		private readonly PerformanceCounter timePerformanceCounter;
		private readonly PerformanceCounter basePerformanceCounter;

		#endregion

		#region Class Constructors and Destructors

		/// <summary>
		/// Default constructor for fake counter
		/// </summary>
		public AverageCounterWrapper() 
		{
		}

		/// <summary>
		/// Constructor for real performance counter
		/// </summary>
		/// <param name="timeCounter">time counter</param>
		/// <param name="baseCounter">base counter</param>
		public AverageCounterWrapper(PerformanceCounter timeCounter, PerformanceCounter baseCounter)
		{
			timePerformanceCounter = timeCounter;
			basePerformanceCounter = baseCounter;
		}

		#endregion

		#region ICounterWrapper Members

		/// <summary>
		/// Increment counter
		/// </summary>
		public void Increment(long ticks)
		{
			// Does nothing unless both counters are present.
			if (timePerformanceCounter == null || basePerformanceCounter == null)
			{
				return;
			}

			// The time counter accumulates ticks and the base counter counts samples; the reading
			// is the ratio of their changes. Three calls with 10, 20 and 30 ticks read as 60 / 3 =
			// 20 per sample.
			timePerformanceCounter.IncrementBy(ticks);
			basePerformanceCounter.Increment();
		}

		/// <summary>
		/// Creates real performance counter wrapped by this wrapper instance
		/// </summary>
		/// <param name="counterAttribute">PerfCounterAttribute of this counter provided by manager</param>
		/// <param name="categoryAttribute">PerfCounterCategoryAttribute of category this counter belongs to</param>
		/// <param name="instanceName">Desired instance name</param>
		/// <param name="touch">Perform first NextValue call, needed to spin counter up</param>
		/// <returns>ICounterWrapper</returns>
		public object CreateCounter(PerfCounterAttribute counterAttribute, PerfCounterCategoryAttribute categoryAttribute, string instanceName, bool touch)
		{
			PerformanceCounter averageCounterTime =
				new PerformanceCounter
				{
					CategoryName = counterAttribute.CategoryName,
					CounterName = counterAttribute.Name,
					InstanceName = instanceName,
					ReadOnly = false,
					InstanceLifetime = counterAttribute.CounterLifetime ?? categoryAttribute.CategoryInstanceLifetime
				};

			PerformanceCounter averageCounterTimeBase =
				new PerformanceCounter
				{
					CategoryName = counterAttribute.CategoryName,
					CounterName = counterAttribute.Name + "base",
					InstanceName = instanceName,
					ReadOnly = false,
					InstanceLifetime = counterAttribute.CounterLifetime ?? categoryAttribute.CategoryInstanceLifetime
				};
			
			if (touch)
			{
				// Only the time counter is touched. The base counter is not read.
				averageCounterTime.NextValue();
			}

			return new AverageCounterWrapper(averageCounterTime, averageCounterTimeBase);
		}

		/// <summary>
		/// Gets creation data collection for that counter
		/// Use if for collecting data required for category creation
		/// after that method you don't need an instance
		/// </summary>
		/// <param name="attribute">Counter</param>
		/// <returns>CounterCreationDataCollection</returns>
		public CounterCreationDataCollection GetCounterCreationData(PerfCounterAttribute attribute)
		{
			return new CounterCreationDataCollection
				   {
					   new CounterCreationData(attribute.Name, attribute.Description, attribute.Type),
					   new CounterCreationData(attribute.Name + "base", string.Empty, PerformanceCounterType.AverageBase)
				   };
		}

		/// <summary>
		/// Instantiated fake time and base counters
		/// </summary>
		/// <returns>AverageCounterWrapper</returns>
		public object CreateFakeCounter()
		{
			return new AverageCounterWrapper();
		}

		#endregion
	}
}
