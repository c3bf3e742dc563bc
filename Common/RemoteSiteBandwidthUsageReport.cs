using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Represents a report on site usage.
    /// </summary>
    public class RemoteSiteBandwidthUsageReport
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Common.RemoteSiteBandwidthUsageReport"/> class.
        /// </summary>
        public RemoteSiteBandwidthUsageReport()
        {
            // The list starts empty, so callers can add entries without a null check.
            BandwidthUsageEntries = new List<RemoteSiteBandwidthEntry>();
        }

        /// <summary>
        /// Gets or sets the bandwidth usage entries.
        /// </summary>
        /// <value>The bandwidth usage entries.</value>
        public List<RemoteSiteBandwidthEntry> BandwidthUsageEntries { get; set; }
    }
}
