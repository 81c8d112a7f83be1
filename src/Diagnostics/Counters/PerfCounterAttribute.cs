namespace Photon.SocketServer.Diagnostics.Counters
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Not inherited and at most one per member. A counter has one name and type, and its category
    /// comes from CategoryName or from the class category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class PerfCounterAttribute : Attribute
    {  
        /// <summary>
        /// Gets the perf counter name.
        /// </summary>
        public string Name { get; private set; }
        
        /// <summary>
        /// Gets the perf counter description.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the perf counter type.
        /// </summary>
        public PerformanceCounterType Type { get; private set; }

        /// <summary>
        /// Gets or sets the category name prefix.
        /// </summary>
        /// <value>
        /// The category name prefix.
        /// </value>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets the counter lifetime or null if category lifetime should be used.
        /// </summary>
        public PerformanceCounterInstanceLifetime? CounterLifetime { get; private set; }

        /// <summary>
        /// Initializes a new instance of the PerfCounterAttribute class with a global counter lifetime setting
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="description">The description.</param>
        /// <param name="categoryName">Name of the category.</param>
        public PerfCounterAttribute(string name, PerformanceCounterType type, string description = "", string categoryName = null)
        {
            Name = name;
            Type = type;
            CategoryName = categoryName;
            Description = description;
        }

        /// <summary>
        /// Initializes a new instance of the PerfCounterAttribute class with a category specific counter lifetime setting
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="counterLifetime">The counter lifetime.</param>
        /// <param name="description">The description.</param>
        /// <param name="categoryName">Name of the category.</param>
        public PerfCounterAttribute(string name, PerformanceCounterType type, PerformanceCounterInstanceLifetime counterLifetime, string description = "", string categoryName = null)
        {
            Name = name;
            Type = type;
            CategoryName = categoryName;
            Description = description;
            CounterLifetime = counterLifetime;
        }
    }

    /// <summary>
    /// AllowMultiple means one class can declare counters in several categories. Inherited means
    /// subclasses pick up their base categories.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class PerfCounterCategoryAttribute : Attribute
    {
        /// <summary>
        /// Gets the category name.
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// Gets the category default lifetime setting for perf counters.
        /// </summary>
        public PerformanceCounterInstanceLifetime CategoryInstanceLifetime { get; private set; }

        /// <summary>
        /// Gets the category help.
        /// </summary>
        public string CategoryHelp { get; private set; }

        /// <summary>
        /// Initializes a new instance of the PerfCounterCategoryAttribute class with a global counter lifetime setting
        /// </summary>
        /// <param name="categoryName">The category name.</param>
        /// <param name="categoryLifetime">The category default lifetime setting for perf counters.</param>
        /// <param name="categoryHelp">The category help message.</param>
        public PerfCounterCategoryAttribute(
            string categoryName,
            PerformanceCounterInstanceLifetime categoryLifetime = PerformanceCounterInstanceLifetime.Global,
            string categoryHelp = "")
        {
            CategoryName = categoryName;
            CategoryInstanceLifetime = categoryLifetime;
            CategoryHelp = categoryHelp;
        }
    }
}
