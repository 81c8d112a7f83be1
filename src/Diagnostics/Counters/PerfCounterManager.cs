/*
 * Connects the attributed fields of a derived manager T to Windows performance counters. The
 * static constructor reflects over T once. It gathers T's category attributes and its
 * counter-attributed fields, and gives every counter a category. It then fills the global
 * instance's fields with fake counters made by providers, which are keyed by field type.
 * Initialize or InitializeAsync checks the user's rights and creates or validates each category.
 * It then swaps the global fields for real counters under the "_Total" instance. After that,
 * GetInstance builds named instances with their own real counters. Until initialization succeeds,
 * GetInstance hands back the global instance.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExitGames.Logging;
using Photon.SocketServer.Annotations;
using Photon.SocketServer.Diagnostics.Counters.Wrappers;

#endregion

namespace Photon.SocketServer.Diagnostics.Counters
{
	/// <summary>
	///     Base class for all counter managers
	///     implements instance storage, counter auto-creation and initialization
	///     Usage:
	///     Create a class derived from <see cref="PerfCounterManagerBase{T}" /> declare all counters as
	///     class members.
	///     Mark all counters with <see cref="PerfCounterAttribute" /> attribute (all categories will be automatically
	///     registered).
	///     Mark class with <see cref="PerfCounterCategoryAttribute" /> attribute if all counters in class belongs to the
	///     same category or no need to seprate categories like this:
	///     <example>
	///         <code>
	/// 
	///         [PerformanceCategory("MyTestCategory", CountersPermissionLevels.Write)] // here is a category declaration
	///         public class EmptyCounterManager : PerfCounterManagerBase&lt;EmptyCounterManager&gt; // class declaration
	///         {
	///             [PerfCounter("TestCounter1", PerformanceCounterType.NumberOfItems64)] // and here the counter itself
	///             public ICounter TestCounter1;
	/// 
	///             [PerfCounter("TestCounter2", PerformanceCounterType.NumberOfItems64)] // and here the counter itself
	///             public ICounter TestCounter2;
	///         }
	///         </code>
	///     </example>
	/// </summary>
	/// <typeparam name="T">Type of derived class</typeparam>
	public abstract class PerfCounterManagerBase<T> where T : PerfCounterManagerBase<T>, new()
	{
		#region Static Fields

		/// <summary>
		/// Category attributes on T, inherited ones included; set once in the static constructor.
		/// Their order is the order in which categories are created and counters are filled.
		/// </summary>
		private static readonly List<PerfCounterCategoryAttribute> categoriesMetaData;

		/// <summary>
		/// Named instances, keyed by instance name. Entries are added only by GetInstance while
		/// SyncRoot is held. The global instance is never stored here.
		/// </summary>
		[PublicAPI] protected static readonly Dictionary<string, T> Instances = new Dictionary<string, T>();

		// Log all the exceptions, check rights on counters and initialize everything what is needed
		[PublicAPI] protected static readonly ILogger Log = LogManager.GetLogger(typeof(T).FullName);

		/// <summary>
		/// Each attributed field, static or instance, mapped to its attribute. The attribute's
		/// CategoryName has already been resolved by the static constructor, so every entry names a
		/// declared category.
		/// </summary>
		private static Dictionary<FieldInfo, PerfCounterAttribute> countersMetaData = new Dictionary<FieldInfo, PerfCounterAttribute>();

		/// <summary>
		/// Keyed by each provider's runtime type, and looked up by a field's declared type. A
		/// counter field must therefore be declared as exactly a registered provider class.
		/// Registering two providers of the same type makes Add throw inside the static
		/// constructor.
		/// </summary>
		[PublicAPI] protected static readonly Dictionary<Type, ICounterProvider> CounterProviders =
			new Dictionary<Type, ICounterProvider>();

		/// <summary>
		/// Instance name given to the global instance's real counters. It is the only name for
		/// which static counter fields are created.
		/// </summary>
		private const string cTotalInstanceName = "_Total";

		private static readonly object SyncRoot = new object();

		/// <summary>
		/// Manual-reset event set by Initialize once InitializeGlobal returns normally, even when
		/// it skipped setup for lack of rights. A signal therefore means an attempt finished, not
		/// that isInitialized is true. If InitializeGlobal throws, the event is never set.
		/// </summary>
		private static readonly ManualResetEvent initEvent = new ManualResetEvent(false);

		private static T globalInstance;

		#endregion

		#region Static Constructors

		/* Note: static manager would fire initialization of all counters with fake ones first */

		/// <summary>
		///     Initializes wrapper to use fake counters
		/// </summary>
		[SuppressMessage("ReSharper", "StaticFieldInGenericType", Justification = "resharper mars")]
		static PerfCounterManagerBase()
		{
			// Runs once per closed type T, on first use of T's static members. Any exception
			// thrown here surfaces as a TypeInitializationException.
			Log.DebugFormat("Static initialization of {0} counter manager with fake counters", typeof(T));

			// Created first because providers come from the instance method GetCounterProviders,
			// so an override of GetCustomCounterProviders in T is honored. T's own constructor
			// must not read GlobalInstance, since it is still null at that point.
			GlobalInstance = new T();

			foreach (var provider in GlobalInstance.GetCounterProviders())
			{
				CounterProviders.Add(provider.GetType(), provider);
			}

			// Includes static and non-public fields. A field counts only if PerfCounterAttribute
			// is declared on it directly, as inherit is false.
			var fields = typeof(T).GetFields(
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
					BindingFlags.Static).Where(w => w.GetCustomAttributes(typeof(PerfCounterAttribute), false).Length != 0);

			categoriesMetaData =
				((PerfCounterCategoryAttribute[])typeof(T).GetCustomAttributes(typeof(PerfCounterCategoryAttribute),
					true)).ToList();

			// With no counter fields, countersMetaData stays empty, so later initialization
			// creates no counters.
			if (fields.Count() == 0)
			{
				Log.DebugFormat("No counters in {0} counter manager found. Skipping initialization", typeof(T));
				return;
			}

			// Counter fields without any category on T are rejected, because every counter must
			// resolve to a declared category.
			if (categoriesMetaData.Count() == 0)
			{
				throw new NoPerfomanceCategoriesDeclaredException(
					String.Format(
						"No groups found in {0} counter manager while {1} counters present. Add at least one category to manager. Initialization aborted",
						typeof(T), fields.Count()));
			}


			foreach (var field in fields)
			{
				PerfCounterAttribute attribute =
					field.GetCustomAttributes(typeof(PerfCounterAttribute), true).FirstOrDefault() as PerfCounterAttribute;

				// A counter with no category name takes the class's only category. For example,
				// with [A] on T the counter becomes category "A"; with [A] and [B] it throws. The
				// attribute object is changed in place, and that same object is stored in
				// countersMetaData.
				if (string.IsNullOrEmpty(attribute.CategoryName))
				{
					if (categoriesMetaData.Count > 1)
					{
						throw new NoCategoryInPerfomanceCounterSpecifiedException(
							String.Format(
								"No category found in counter: {0} placed in manager: {1} while multiple categories present. Initialization aborted. Please specify category explicitly",
								field.Name, typeof(T)));
					}

					attribute.CategoryName = categoriesMetaData.FirstOrDefault().CategoryName;
				}
				else
				{
					// An explicit name must equal a declared category name exactly, case included.
					if (!categoriesMetaData.Exists(w => w.CategoryName == attribute.CategoryName))
					{
						throw new UnknownCategoryInPerfomanceCounterSpecifiedException(
							String.Format(
								"Undeclared category in counter: {0} in manager: {1} found. Initialization aborted. Please specify category that exist",
								field.Name, typeof(T)));
					}
				}

				countersMetaData.Add(field, attribute);

				// Fake counters let callers use the fields before, or without, real
				// initialization. This throws if no provider is registered for the field's type.
				field.SetValue(GlobalInstance, GlobalInstance.CreateFakeCounter(field.FieldType));
			}

			Log.DebugFormat("Static initialization of {0} counter manager with fake counters compete", typeof(T));
		}

		#endregion

		#region Class Constructors and Destructors

		public PerfCounterManagerBase()
		{
		}

		#endregion

		#region Properties

		/// <summary>
		///     Global instance, this instance will be created without any name suffix
		///     Be sure to create instances only after this one
		/// </summary>
		public static T GlobalInstance
		{
			get
			{
				// Null only while the static constructor has not yet assigned the instance, for
				// example when read from within new T() there.
				if (globalInstance == null)
				{
					throw new Exception(String.Format("Global instance property of {0} called before manager was initialized, call come from {1}", typeof(T), Environment.StackTrace));

				}

				return globalInstance;
			}
			// Only the static constructor assigns this; any later assignment is logged and
			// ignored.
			private set
			{
				if (globalInstance == null)
				{
					globalInstance = value;
				}
				else
				{
					Log.ErrorFormat("Global instance of: {0} set twice, ignoring new value", typeof(T));
				}
			}
		}

		/// <summary>
		/// Becomes true only at the end of a successful InitializeGlobal and is never reset.
		/// </summary>
		[PublicAPI]
		public static bool isInitialized { get; private set; }

		#endregion

		#region Class Constructors and Destructors

		protected static void InitializeWithDefaults()
		{
		}

		#endregion


		#region Methods

		/// <summary>
		///     Get or create instance of perfomance counters class
		/// </summary>
		/// <param name="instanceName"></param>
		/// <returns></returns>
		public static T GetInstance(string instanceName)
		{
			// Shares the lock with Initialize, so named instances cannot be built while global
			// initialization is in progress.
			lock (SyncRoot)
			{
				// Names requested before initialization are not cached. Once initialization
				// succeeds, the same name gets its own real instance.
				if (string.IsNullOrEmpty(instanceName) || !isInitialized)
				{
					return GlobalInstance;
				}

				T instance;
				if (!Instances.TryGetValue(instanceName, out instance))
				{
					instance = new T();
					// isInitialized is already true here, so this only fills counters for the
					// name. If it throws, nothing is cached and a later call retries.
					instance.InitializeInstance(instanceName);
					Instances.Add(instanceName, instance);

					// making sure counters are initialized, PDH need ~100ms to prepare counters after creation
					Thread.Sleep(100);
				}

				return instance;
			}
		}

		/// <summary>
		///     Starts initialization of global counters synchronously
		///     if other instances will be created before global instance is initialized
		///     exception will be thrown (since there is no counter category to create instance in)
		///     note: used by Application'
		/// </summary>
		public static void Initialize(object state = null)
		{

			lock (SyncRoot)
			{
				// Runs on the global instance. A second call only logs a warning, because
				// InitializeGlobal checks isInitialized.
				GlobalInstance.InitializeGlobal(null);
				initEvent.Set(); // present from starting to use counters with fake implementations
			}
		}

		/// <summary>
		///     Starts initialization of global counters in parallel thread
		///     if other instances will be created before global instance is initialized
		///     exception will be thrown (since there is no counter category to create instance in)
		/// </summary>
		public static void InitializeAsync(string instanceName = null)
		{
			// The unused object parameter of Initialize lets it serve as a WaitCallback. Use
			// WaitForInitializationComplete to learn when the attempt finished.
			ThreadPool.QueueUserWorkItem(Initialize);
		}

		/// <summary>
		///     Wait for initialization to complete
		/// </summary>
		/// <returns>True if initialization was done or false if timed out</returns>
		public static bool WaitForInitializationComplete(int timeout)
		{
			// Timeout is in milliseconds; Timeout.Infinite waits without limit. Returns false if
			// no initialization attempt finished normally in time.
			return initEvent.WaitOne(timeout);
		}

		/// <summary>
		///     Initializes global instance
		/// </summary>
		protected void InitializeGlobal(object state)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("Initializing performance counters");
			}

			if (isInitialized)
			{
				Log.WarnFormat("Counter manager {0} already initialized, skipping.", typeof(T));
				return;
			}

			var permissions = GetUserCountersPermissionLevel();

			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat(@"User perf counters permission level detected as:{0}", permissions);
			}

			// With no rights, the global instance keeps its fake counters and isInitialized stays
			// false.
			if (permissions == CountersPermissionLevels.None)
			{
				Log.Warn(@"User has no read or write rigths. Counters initialization skipped");
				return;
			}

			try
			{
				// One category at a time: its creation data is the union of the entries returned
				// by each of its counters' providers. Average and per-second providers contribute
				// two entries each, the counter plus a companion.
				foreach (var category in categoriesMetaData)
				{
					CounterCreationDataCollection counterCreationData = new CounterCreationDataCollection();
					foreach (var counter in countersMetaData.Where(w => w.Value.CategoryName == category.CategoryName))
					{
						counterCreationData.AddRange(GetCounterCreationData(counter.Key.FieldType, counter.Value));
					}

					// A null category aborts the whole setup. Categories handled earlier stay
					// created, but no field is switched to real counters.
					if (GetOrCreateCategory(category.CategoryName, counterCreationData, permissions) == null)
					{
						Log.Warn(
							@"Perf category missing or category requires reinit due to changes. Not enough rights to do it. Counters initialization skipped");
						return;
					}
				}

				// Called explicitly on GlobalInstance because InitializeInstance invokes this
				// method on a named instance.
				GlobalInstance.FillCounters(cTotalInstanceName);

				isInitialized = true;
			}
			catch (UnauthorizedAccessException uException)
			{
				var msg = string.Format("Can't create counter category in {0} counter manager." +
										"Check admin rights. Exception Msg: {1}", GetType(),
					uException.Message);

				Log.Error(msg, uException);
				throw;
			}
			catch (Exception e)
			{
				Log.Error(
					string.Format("Exception during {0} initialization. Exception Msg: {1}", GetType(), e.Message), e);
				throw;
			}
		}

		/// <summary>
		///     Initializes counters instance
		/// </summary>
		/// <param name="instanceName"></param>
		protected void InitializeInstance(string instanceName)
		{
			if (Log.IsDebugEnabled)
			{
				Log.DebugFormat("Initializing instance of: {0} with name: {1}", GetType(), instanceName);
			}

			if (!isInitialized)
			{
				InitializeGlobal(null);
			}

			FillCounters(instanceName);

			Log.InfoFormat("Performance counters successfully initialized: instanceName={0}", instanceName);
		}

		private void FillCounters(string instanceName)
		{
			// Create counter objects
			foreach (var category in categoriesMetaData)
			{
				// The "_Total" path fills every counter, static ones included. Only the first
				// counter of each category is touched: for counters X, Y and Z, X is created with
				// touch true and Y and Z with false.
				if (instanceName == cTotalInstanceName)
				{
					bool touch = true;
					foreach (var counter in countersMetaData.Where(w => w.Value.CategoryName == category.CategoryName))
					{
						counter.Key.SetValue(this, CreateCounter(counter.Key.FieldType, counter.Value, category, instanceName, touch));
						touch = false;
					}
				}
				else
				{
					// Named instances skip static fields, so static counters keep pointing at the
					// "_Total" counters.
					foreach (var counter in
						countersMetaData.Where(w => !w.Key.IsStatic && w.Value.CategoryName == category.CategoryName))
					{
						counter.Key.SetValue(this, CreateCounter(counter.Key.FieldType, counter.Value, category, instanceName, false));
					}
				}
			}
		}

		private object CreateFakeCounter(Type counterType)
		{
			ICounterProvider typeWrapper;
			// Exact match on the field's declared type; a subtype or an interface type finds no
			// provider.
			CounterProviders.TryGetValue(counterType, out typeWrapper);
			
			if (typeWrapper != null)
			{
				return typeWrapper.CreateFakeCounter();
			}

			throw new Exception(
				string.Format(
					"Can't create fake counter. Reason: requested counter type {0} uknown, check if you implemented ICounterProvider and registered your wrapper via GetCounterProviders",
					counterType));
		}

		private object CreateCounter(Type counterType, PerfCounterAttribute counterAttribute, PerfCounterCategoryAttribute categoryAttribute, string instanceName, bool touch)
		{
			ICounterProvider typeWrapper;
			CounterProviders.TryGetValue(counterType, out typeWrapper);

			if (typeWrapper != null)
			{
				return typeWrapper.CreateCounter(counterAttribute, categoryAttribute, instanceName,
					touch);
			}

			throw new Exception(
				string.Format(
					"Can't create counter. Reason: requested counter type {0} unknown, check if you implemented ICounterProvider and registered your wrapper via GetCounterProviders",
					counterType));
		}

		private CounterCreationDataCollection GetCounterCreationData(Type counterType, PerfCounterAttribute attribute)
		{
			ICounterProvider typeWrapper;
			CounterProviders.TryGetValue(counterType, out typeWrapper);

			if (typeWrapper != null)
			{
				return typeWrapper.GetCounterCreationData(attribute);
			}

			throw new Exception(
				string.Format(
					"Can't get counter creation data. Reason: requested counter type {0} unknown, check if you implemented ICounterProvider and registered your wrapper via GetCounterProviders",
					counterType));
		}

		private IList<ICounterProvider> GetCounterProviders()
		{
			// The three built-in providers always come first. Custom providers are appended after
			// them, and a null or empty custom list is ignored.
			var counterProviders = new List<ICounterProvider>
			{
				new PerformanceCounterWrapper(),
				new AverageCounterWrapper(),
				new PerSecondCounterWrapper()
			};

			var customCounterProviders = GetCustomCounterProviders();

			if (customCounterProviders != null && customCounterProviders.Count > 0)
			{
				counterProviders.AddRange(customCounterProviders);
			}

			return counterProviders;
		}

		/// <summary>
		/// Override in T to register extra counter types. The static constructor calls this on the
		/// global instance.
		/// </summary>
		protected virtual IList<ICounterProvider> GetCustomCounterProviders()
		{
			return new List<ICounterProvider>();
		}

		protected PerformanceCounterCategory GetOrCreateCategory(string categoryName,
			CounterCreationDataCollection counterCreationData, CountersPermissionLevels permissionLevel)
		{
			// in case of multiple processes needed to sync creation of counters
			// semaphores can not be used since they are affected by Is Imp parameter (bug?)
			// https://connect.microsoft.com/VisualStudio/feedbackdetail/view/366492/createsemaphore-ignores-the-global-prefix-in-the-name

			bool created;
			// Named event in the Global namespace, so processes using the same category name share
			// one kernel object. The process that creates it checks or creates the category; the
			// others wait.
			using (var globalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\" + categoryName, out created))
			{
				// The finally block sets the event whatever the outcome, so waiting processes are
				// released even on failure or a null result.
				if (created)
				{
					try
					{
						if (!PerformanceCounterCategory.Exists(categoryName))
						{
							// A missing category can be created only with Write permission; below
							// that, null tells InitializeGlobal to give up.
							if (permissionLevel < CountersPermissionLevels.Write)
							{
								Log.WarnFormat(
									"PerformanceCounter category '{0}' does not exists, but we don't have enough rights",
									categoryName);
								return null;
							}

							if (Log.IsInfoEnabled)
							{
								Log.InfoFormat("PerformanceCounter category '{0}' does not exists and will be created",
									categoryName);
							}

							return PerformanceCounterCategory.Create(categoryName, string.Empty,
								PerformanceCounterCategoryType.MultiInstance, counterCreationData);
						}

						if (Log.IsDebugEnabled)
						{
							Log.DebugFormat("PerformanceCounter category '{0}' found.", categoryName);
						}

						PerformanceCounterCategory category = new PerformanceCounterCategory(categoryName);

						// A category with different counters is deleted and recreated with the
						// current creation data, but only with Write permission.
						if (!ValidateCategory(category, counterCreationData))
						{
							if (permissionLevel < CountersPermissionLevels.Write)
							{
								Log.WarnFormat(
									"PerformanceCounter category '{0}'  validation failed, but we don't have enough rights to recreate it",
									categoryName);
								return null;
							}

							if (Log.IsDebugEnabled)
							{
								Log.DebugFormat("PerformanceCounter category '{0}' validation failed, recreating category.",
									categoryName);
							}

							PerformanceCounterCategory.Delete(categoryName);

							return PerformanceCounterCategory.Create(categoryName, string.Empty,
								PerformanceCounterCategoryType.MultiInstance, counterCreationData);
						}
						return category;
					}
					finally
					{
						globalEvent.Set();
					}
				}

				// A process that did not create the event opens the category without checking its
				// rights or validating it. This path never returns null.
				globalEvent.WaitOne();

				return new PerformanceCounterCategory(categoryName);
			}
		}

		protected static bool ValidateCategory(PerformanceCounterCategory category,
			CounterCreationDataCollection counterCreationData)
		{
			PerformanceCounter[] counters;

			// Reads the counter list through the first existing instance when there is one, and
			// otherwise at category level.
			string[] instances = category.GetInstanceNames();

			if (instances.Length != 0)
			{
				counters = category.GetCounters(instances[0]);
			}
			else
			{
				counters = category.GetCounters();
			}

			Dictionary<string, PerformanceCounter> existingCounters = new Dictionary<string, PerformanceCounter>();

			foreach (PerformanceCounter counter in counters)
			{
				existingCounters.Add(counter.CounterName, counter);
			}

			// Only requires each expected counter to exist with the same type; extra existing
			// counters are accepted. For example, expecting {A, Abase} against an existing {A,
			// Abase, Old} gives true; against an existing {A}, it gives false.
			for (int index = 0; index < counterCreationData.Count; index++)
			{
				CounterCreationData expectedCreationData = counterCreationData[index];

				PerformanceCounter counter;

				if (!existingCounters.TryGetValue(expectedCreationData.CounterName, out counter))
				{
					if (Log.IsInfoEnabled)
					{
						Log.InfoFormat("PerformanceCounter {0} does not exists. Counters and will be recreated",
							expectedCreationData.CounterName);
					}

					return false;
				}

				if (counter.CounterType != expectedCreationData.CounterType)
				{
					if (Log.IsInfoEnabled)
					{
						Log.InfoFormat(
							"PerformanceCounter {0} has wrong type {1}, expected {2}. Counters and will be recreated",
							expectedCreationData.CounterName, counter.CounterType, expectedCreationData.CounterType);
					}

					return false;
				}
			}

			return true;
		}

		private CountersPermissionLevels GetUserCountersPermissionLevel()
		{
			try
			{
				// Administrators get Write. Members of Performance Logging Users get Read.
				// Everyone else, and any failure during the check, gets None, which makes
				// InitializeGlobal skip setup.
				if (IsAdminUtil.Check())
				{
					return CountersPermissionLevels.Write;
				}

				var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
				if (identity == null)
				{
					throw new InvalidOperationException("Couldn't get the current user identity");
				}

				System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);

				if (principal.IsInRole(
					new System.Security.Principal.SecurityIdentifier(
						System.Security.Principal.WellKnownSidType.BuiltinPerformanceLoggingUsersSid, null)))
				{
					Log.Warn(@"User are in Performance Logging group, but not and admin, counters will be available for read only");
					return CountersPermissionLevels.Read;
				}

				Log.Warn(@"User are not in Performance Logging group or not an Admin, counter init ignored");
				return CountersPermissionLevels.None;
			}
			catch (Exception e)
			{
				Log.Error(@"Exception during user rights check. Exception Msg:" + e.Message, e);
				return CountersPermissionLevels.None;
			}
		}

		#endregion
	}


	/// <summary>
	/// Thrown by the static constructor when T has counter fields but declares no category.
	/// </summary>
	public class NoPerfomanceCategoriesDeclaredException : Exception
	{
		public NoPerfomanceCategoriesDeclaredException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Thrown by the static constructor when a counter names a category that T does not declare.
	/// </summary>
	public class UnknownCategoryInPerfomanceCounterSpecifiedException : Exception
	{
		public UnknownCategoryInPerfomanceCounterSpecifiedException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Thrown by the static constructor when a counter names no category and T declares more than
	/// one.
	/// </summary>
	public class NoCategoryInPerfomanceCounterSpecifiedException : Exception
	{
		public NoCategoryInPerfomanceCounterSpecifiedException(string message) : base(message)
		{
		}
	}

	public class NoPerfomanceCounterDeclaredException : Exception
	{
		public NoPerfomanceCounterDeclaredException(string message) : base(message)
		{
		}
	}

	public class MissingPerfomanceCounterProviderException : Exception
	{
		public MissingPerfomanceCounterProviderException(string message) : base(message)
		{
		}
	}

}
