using System;

namespace Common
{
    /// <summary>
    /// Represents a site bandwidth usage.
    /// </summary>
    public class RemoteSiteBandwidthUsage
    {
        /// <summary>
        /// Gets or sets the site ids.
        /// </summary>
        /// <value>The site ids.</value>
        public Int64[] SiteIds { get; set; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>The end time.</value>
        public DateTime EndTime { get; set; }
    }
}
