#region using directives

using System.Diagnostics;
using ExitGames.Diagnostics.Counter;
using ExitGames.Logging;

#endregion

namespace Photon.SocketServer.Diagnostics.Counters.Wrappers
{
	/// <summary>
	/// Wrapper for basic PerformanceCounter 
	/// Real performance counter wrapped and consumer can not 
	/// distinguish wrapper from real counter if performance counters exist and could be used
	/// 
	/// If no counters foudn fake implementations used 
	/// </summary>
	public class PerformanceCounterWrapper : ICounterProvider, ICounter
	{
		#region Fields

		/// <summary>
		/// Null in fake instances and in the provider instance registered with the manager. Every
		/// member then returns 0, an empty name, or does nothing.
		/// </summary>
		private readonly PerformanceCounter performanceCounter;

		#endregion

		#region Class Constructors and Destructors

		/// <summary>
		/// Default constructor for fake wrapper
		/// </summary>
		public PerformanceCounterWrapper()
		{
		}

		/// <summary>
		/// Constructor for real performance counter
		/// </summary>
		/// <param name="performanceCounter">real performance counter to be wrapped</param>
		public PerformanceCounterWrapper(PerformanceCounter performanceCounter)
		{
			this.performanceCounter = performanceCounter;
		}
		
		#endregion

		#region ICounter Members

		/// <summary>
		/// Equivalent of PerformanceCounter.Increment call
		/// </summary>
		/// <returns>PerformanceCounter method call result OR 0L if no performance counter available</returns>
		public long Increment()
		{
			// A fake returns 0, just like a real counter at zero. Use IsValid to tell the two
			// apart.
			if (performanceCounter == null)
			{
				return 0L;
			}

			return performanceCounter.Increment();
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.Decrement call
		/// </summary>
		/// <returns>PerformanceCounter method call result OR 0L if no performance counter available</returns>
		public long Decrement()
		{
			if (performanceCounter == null)
			{
				return 0L;
			}

			return performanceCounter.Decrement();
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.IncrementBy call
		/// </summary>
		/// <param name="value"></param>
		/// <returns>PerformanceCounter method call result OR 0L if no performance counter available</returns>
		public long IncrementBy(long value)
		{
			if (performanceCounter == null)
			{
				return 0L;
			}
			return performanceCounter.IncrementBy(value);
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.RawValue call
		/// </summary>
		public long RawValue
		{
			get
			{
				if (performanceCounter == null)
				{
					return 0L;
				}

				return performanceCounter.RawValue;
			}
			set
			{
				// On a fake counter the assignment is silently dropped.
				if (performanceCounter != null)
				{
					performanceCounter.RawValue = value;
				}
			}
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.Close call
		/// </summary>
		public void Close()
		{
			if (performanceCounter == null)
			{
				return;
			}

			performanceCounter.Close();
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.Dispose call
		/// </summary>
		public void Dispose()
		{
			if (performanceCounter == null)
			{
				return;
			}

			performanceCounter.Dispose();
		}

		#endregion
		
		#region ICounterWrapper Members

		/// <summary>
		/// Counter type, fixed value
		/// </summary>
		public CounterType CounterType
		{
			// Always Long, whatever PerformanceCounterType the wrapped counter has.
			get { return CounterType.Long; }
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.CounterName property
		/// </summary>
		public string Name
		{
			get
			{
				if (performanceCounter == null)
				{
					return string.Empty;
				}

				return performanceCounter.CounterName;
			}
		}

		/// <summary>
		/// True if a real performance counter is wrapped
		/// </summary>
		public bool IsValid
		{
			get { return performanceCounter != null; }
		}

		/// <summary>
		/// Equivalent of PerformanceCounter.NextValue call
		/// </summary>
		/// <returns>PerformanceCounter method call result OR 0 if no performance counter available</returns>
		public float GetNextValue()
		{
			if (performanceCounter == null)
			{
				return 0f;
			}

			// For calculated counter types the first NextValue returns 0 because two samples are
			// needed. That is why CreateCounter can touch the counter first.
			return performanceCounter.NextValue();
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
			// Writable, so the category must be one created by this code. The counter's own
			// lifetime overrides the category's lifetime.
			PerformanceCounter performanceCounter =
				new PerformanceCounter
				{
					CategoryName = counterAttribute.CategoryName,
					CounterName = counterAttribute.Name,
					InstanceName = instanceName,
					ReadOnly = false,
					InstanceLifetime = counterAttribute.CounterLifetime ?? categoryAttribute.CategoryInstanceLifetime
				};

			if (touch)
			{
				performanceCounter.NextValue();
			}

			return new PerformanceCounterWrapper(performanceCounter);
		}

		/// <summary>
		/// Gets creation data collection for that counter
		/// Use if for collecting data required for category creation
		/// </summary>
		/// <param name="attribute">counter </param>
		/// <returns>CounterCreationDataCollection</returns>
		public CounterCreationDataCollection GetCounterCreationData(PerfCounterAttribute attribute)
		{
			// One creation entry, with the name, description and type taken straight from the
			// attribute.
			return new CounterCreationDataCollection
			{
				new CounterCreationData(attribute.Name, attribute.Description, attribute.Type)
			};
		}

		/// <summary>
		/// Instantiated fake counter
		/// </summary>
		/// <returns>PerformanceCounterWrapper</returns>
		public object CreateFakeCounter()
		{
			return new PerformanceCounterWrapper();
		}

		#endregion
	}
}
