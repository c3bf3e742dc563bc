using System;
using System.Collections.Generic;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents the web server statistic.
    /// </summary>
    public class RemoteStatistic
    {
        /// <summary>
        /// Gets or sets the time checked.
        /// </summary>
        /// <value>The time checked.</value>
        public DateTime? TimeChecked { get; set; }
        /// <summary>
        /// Gets or sets the total drive disk in bytes.
        /// </summary>
        /// <value>The drive total disk.</value>
        public Int64 MainDriveTotalDiskInBytes { get; set; }

        /// <summary>
        /// Gets or sets the drive used disk in bytes.
        /// </summary>
        /// <value>The drive disk usage.</value>
        public Int64 MainDriveDiskUsageInBytes { get; set; }

        /// <summary>
        /// Gets or sets the total memory in bytes.
        /// </summary>
        /// <value>Total memory in bytes.</value>
        public Int64 TotalMemoryInBytes { get; set; }

        /// <summary>
        /// Gets or sets the used memory in bytes.
        /// </summary>
        /// <value>Total physical memory in bytes.</value>
        public Int64 MemoryUsageInBytes { get; set; }

        /// <summary>
        /// Gets or sets the total cpu usage percent.
        /// </summary>
        /// <value>The cpu usage percent.</value>
        public double CpuUsage { get; set; }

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
    /// Represents of cpu statistic.
    /// </summary>
    public class CpuStatistic
    {
        /// <summary>
        /// Gets or sets the date of the retrieval.
        /// </summary>
        /// <value>The date retrieved.</value>
        public DateTime DateRetrieved { get; set; }

        /// <summary>
        /// Gets or sets the cpu usage percent.
        /// </summary>
        /// <value>The cpu usage percent.</value>
        public double CpuUsagePercent { get; set; }
    }

    /// <summary>
    /// Represents a memory statistic.
    /// </summary>
    public class MemoryStatistic
    {
        /// <summary>
        /// Gets or sets the date of the retrieval.
        /// </summary>
        /// <value>The date retrieved.</value>
        public DateTime DateRetrieved { get; set; }

        /// <summary>
        /// Gets or sets the total memory in bytes.
        /// </summary>
        /// <value>The total memory in bytes.</value>
        public Int64 TotalMemoryInBytes { get; set; }

        /// <summary>
        /// Gets or sets the memory usage in bytes.
        /// </summary>
        /// <value>The memory usage bytes.</value>
        public Int64 MemoryUsageInBytes { get; set; }
    }

    /// <summary>
    /// Represents the disk statistics.
    /// </summary>
    public class DiskStatistic
    {
        /// <summary>
        /// Gets or sets the date of the retrieval.
        /// </summary>
        /// <value>The date retrieved.</value>
        public DateTime DateRetrieved { get; set; }

        /// <summary>
        /// Gets or sets the name of the drive.
        /// </summary>
        /// <value>The name of the drive.</value>
        public String DriveName { get; set; }

        /// <summary>
        /// Gets or sets the total disk in bytes.
        /// </summary>
        /// <value>The total disk in bytes.</value>
        public Int64 TotalDiskInBytes { get; set; }

        /// <summary>
        /// Gets or sets the dist usage in bytes.
        /// </summary>
        /// <value>The disk usage in bytes.</value>
        public Int64 DiskUsageInBytes { get; set; }
    }
}
