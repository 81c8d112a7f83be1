#region using directives

using System;
using System.Diagnostics;
using ExitGames.Logging;

#endregion

namespace Photon.SocketServer.Diagnostics.Counters.Wrappers
{
	/// <summary>
	/// Wrapper for custom counter holding 
	/// count of something per second
	/// </summary>
	public class PerSecondCounterWrapper : ICounterProvider
	{
		#region Fields

		/// <summary>
		/// Null in fake instances and in the provider instance registered with the manager.
		/// </summary>
		private PerformanceCounter totalCounter;
		private PerformanceCounter perSecondCounter;

		/// <summary>
		/// Must be the same in GetCounterCreationData and CreateCounter, or the rate counter won't
		/// be found in the category.
		/// </summary>
		private const string perSecondCounterPostfix = "/sec";
		#endregion

		#region Class Constructors and Destructors

		/// <summary>
		/// Default constructor for fake counter
		/// </summary>
		public PerSecondCounterWrapper()
		{
		}

		/// <summary>
		/// Constructor for real performance counter
		/// </summary>
		/// <param name="totalCounter">Total messages</param>
		/// <param name="perSecondCounter">Messages per second</param>
		public PerSecondCounterWrapper(PerformanceCounter totalCounter, PerformanceCounter perSecondCounter)
		{
			this.totalCounter = totalCounter;
			this.perSecondCounter = perSecondCounter;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Increment counters
		/// </summary>
		public void Increment()
		{
			// Does nothing unless both counters are present.
			if (totalCounter == null || perSecondCounter == null)
			{
				return;
			}

			// Both counters move together. After 50 calls within one second, the total has grown
			// by 50 and "/sec" reads 50.
			totalCounter.Increment();
			perSecondCounter.Increment();
		}

		/// <summary>
		/// Decrement total counter
		/// </summary>
		public void Decrement()
		{
			if (totalCounter == null || perSecondCounter == null)
			{
				return;
			}
			
			// Only the running total goes down. The rate counter is never decremented.
			totalCounter.Decrement();
		}

		/// <summary>
		/// Increment counters on inc value
		/// </summary>
		public void IncrementBy(int inc)
		{
			if (totalCounter == null || perSecondCounter == null)
			{
				return;
			}

			// The same amount is added to both counters, so the rate reflects units rather than
			// calls.
			totalCounter.IncrementBy(inc);
			perSecondCounter.IncrementBy(inc);
		}

		#endregion

		#region ICounterWrapper Members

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
			PerformanceCounter totalCounter =
				new PerformanceCounter
				{
					CategoryName = counterAttribute.CategoryName,
					CounterName = counterAttribute.Name,
					InstanceName = instanceName,
					ReadOnly = false,
					InstanceLifetime = counterAttribute.CounterLifetime ?? categoryAttribute.CategoryInstanceLifetime
				};

			PerformanceCounter perSecondCounter =
				new PerformanceCounter
				{
					CategoryName = counterAttribute.CategoryName,
					CounterName = counterAttribute.Name + perSecondCounterPostfix,
					InstanceName = instanceName,
					ReadOnly = false,
					InstanceLifetime = counterAttribute.CounterLifetime ?? categoryAttribute.CategoryInstanceLifetime
				};

			if (touch)
			{
				// Only the total counter is touched. The rate counter is not read.
				totalCounter.NextValue();
			}

			return new PerSecondCounterWrapper(totalCounter, perSecondCounter);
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
					   new CounterCreationData(attribute.Name + perSecondCounterPostfix, attribute.Description, PerformanceCounterType.RateOfCountsPerSecond32)
				   };
		}

		/// <summary>
		/// Instantiated fake total and second counters
		/// </summary>
		/// <returns>PerSecondCounterWrapper</returns>
		public object CreateFakeCounter()
		{
			return new PerSecondCounterWrapper();
		}

		#endregion
	}
}
