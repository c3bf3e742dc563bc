using System;

namespace Common
{
    /// <summary>
    /// Represents a remote bandwidth site entry.
    /// </summary>
    public class RemoteSiteBandwidthEntry
    {
        /// <summary>
        /// Gets or sets the log date.
        /// </summary>
        /// <value>The log date.</value>
        public DateTime LogDate { get; set; }

        /// <summary>
        /// Gets or sets the site id.
        /// </summary>
        /// <value>The site id.</value>
        public Int64 SiteId { get; set; }

        /// <summary>
        /// Gets or sets the bandwidth usage.
        /// </summary>
        /// <value>The bandwidth usage.</value>
        public Int64 BandwidthUsage { get; set; }

        /// <summary>
        /// Gets or sets the name of the site.
        /// </summary>
        /// <value>The name of the site.</value>
        public String SiteName { get; set; }
    }
}
