using System;

namespace Common
{
    /// <summary>
    /// Represents a remote process.
    /// </summary>
    public class RemoteProcess
    {
        /// <summary>
        /// Gets or sets the base priority.
        /// </summary>
        /// <value>The base priority.</value>
        public Int32 BasePriority { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Int32 Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the process.
        /// </summary>
        /// <value>The name of the process.</value>
        public String ProcessName { get; set; }

        /// <summary>
        /// Gets or sets the time which the process was started.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the amount of ram used in bytes by the executable.
        /// </summary>
        /// <value>The working set64.</value>
        public Int64 WorkingSet64 { get; set; }

        /// <summary>
        /// Gets or sets the total amount of processor time in seconds.
        /// </summary>
        /// <value>The total processor time.</value>
        public TimeSpan TotalProcessorTime { get; set; }
    }
}
