/*
 * Obsolete helpers for Windows performance counter categories. GetOrCreateCategory creates a
 * multi-instance category when none exists. When one does exist, it checks it with
 * ValidateCategory, and deletes and recreates it if any expected counter is absent or has a
 * different type. IsUserAdmin wraps an admin check so that any exception becomes false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Photon.SocketServer.Diagnostics
{
    using ExitGames.Logging;

    [Obsolete("This counter manager is obsolete and will be removed. Use attribute based Photon.SocketServer.Diagnostics.Counters.PerfCounterManagerBase{T} instead")]
    public class PerfCounterManagerBase
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checks the existing category against the expected counters by name and type. Extra
        /// counters in the category that are not in counterCreationData do not cause a failure.
        /// </summary>
        protected static bool ValidateCategory(PerformanceCounterCategory category, CounterCreationDataCollection counterCreationData)
        {
            string[] names = category.GetInstanceNames();
            PerformanceCounter[] counters;
            // When instances exist, the counters of the first instance are used for the
            // comparison; with no instances the parameterless GetCounters is used.
            if (names.Length > 0)
            {
                counters = category.GetCounters(names[0]);

            }
            else
            {
                counters = category.GetCounters();

            }

            var countersDictionary = new Dictionary<string, PerformanceCounter>();
            foreach (var counter in counters)
            {
                // Dictionary.Add throws ArgumentException if two counters report the same name.
                countersDictionary.Add(counter.CounterName, counter);
            }

            for (int i = 0; i < counterCreationData.Count; i++)
            {
                var expectedCounter = counterCreationData[i];
                PerformanceCounter counter;
                if (!countersDictionary.TryGetValue(expectedCounter.CounterName, out counter))
                {
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("PerformanceCounter {0} does not exists. Counters and will be recreated", expectedCounter.CounterName);
                    }

                    // Stops at the first mismatch; a single missing counter is enough to trigger a
                    // full recreate.
                    return false;
                }

                if (counter.CounterType != expectedCounter.CounterType)
                {
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("PerformanceCounter {0} has wrong type {1}, expected {2}. Counters and will be recreated", expectedCounter.CounterName, counter.CounterType, expectedCounter.CounterType);
                    }

                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Returns a category whose counters match counterCreationData by name and type, creating
        /// it if absent. Exceptions from Exists, Create or Delete are not caught here.
        /// </summary>
        protected static PerformanceCounterCategory GetOrCreateCategory(string categoryName, CounterCreationDataCollection counterCreationData)
        {
            if (!PerformanceCounterCategory.Exists(categoryName))
            {
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("PerformanceCounter category '{0}' does not exists and will be created", categoryName);
                }
                // New categories always get an empty help string and the MultiInstance type,
                // whatever counters are passed in.
                return PerformanceCounterCategory.Create(categoryName, string.Empty, PerformanceCounterCategoryType.MultiInstance, counterCreationData);
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("PerformanceCounter category '{0}' found.", categoryName);
            }


            var category = new PerformanceCounterCategory(categoryName);
            if (!ValidateCategory(category, counterCreationData))
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("PerformanceCounter category '{0}' validation failed, recreating category.", categoryName);
                }

                // Delete, then Create: between the two calls the category does not exist, and
                // deleting removes its existing counters.
                PerformanceCounterCategory.Delete(categoryName);
                return PerformanceCounterCategory.Create(categoryName, string.Empty, PerformanceCounterCategoryType.MultiInstance, counterCreationData);
            }

            return category;
        }

        // If user is standard user and UAC are enabled , performance counters are not initialized by this process.
        public static bool IsUserAdmin()
        {
            try
            {
                // Any exception from the check is logged and reported as false, so callers treat a
                // failed check as not admin.
                return IsAdminUtil.Check();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception during user rights check.\n{0}", ex);
                return false;
            }
        }
    }
}
