using System;
using System.Collections.Generic;
using System.Linq;
using Common.Response.OS;

namespace common
{
    /// <summary>
    /// Represents a CPU statistic from a remote source.
    /// </summary>
    public class RemoteCpuStatistic
    {
        /// <summary>
        /// Gets or sets the CPU usage.
        /// </summary>
        /// <value>CPU usage.</value>
        public Double CpuUsage { get; set; }
    }

    /// <summary>
    /// Represents the historical statistics from a remote source.
    /// </summary>
    public class RemoteHistoricalStatistic
    {
        /// <summary>
        /// Gets or sets the cpu statistics.
        /// </summary>
        /// <value>The cpu statistics.</value>
        public List<CpuStatistic> CpuStatistics { get; set; }

        /// <summary>
        /// Gets or sets the memory statistics.
        /// </summary>
        /// <value>The memory statistics.</value>
        public List<MemoryStatistic> MemoryStatistics { get; set; }

        /// <summary>
        /// Gets or sets the disk statistics.
        /// </summary>
        /// <value>The disk statistics.</value>
        public List<DiskStatistic> DiskStatistics { get; set; }
    }

    /// <summary>
    /// Represents a memory statistic from a remote source.
    /// </summary>
    public class RemoteMemoryStatistic
    {
        /// <summary>
        /// Gets or sets the total memory in bytes.
        /// </summary>
        /// <value>Total memory in bytes.</value>
        public Int64 TotalMemoryInBytes { get; set; }

        /// <summary>
        /// Gets or sets the memory usage in bytes.
        /// </summary>
        /// <value>The memory usage in bytes.</value>
        public Int64 MemoryUsageInBytes { get; set; }
    }
}
