using System;

namespace Common
{
    /// <summary>
    /// Represents the IIS client cache.
    /// </summary>
    public class RemoteClientCache
    {
        /// <summary>
        /// Gets or sets the cache control mode.
        /// </summary>
        /// <value>The cache control mode.</value>
        public String CacheControlMode { get; set; }

        /// <summary>
        /// Gets or sets the cache control max age.
        /// </summary>
        /// <value>The cache control max age.</value>
        public TimeSpan CacheControlMaxAge { get; set; }
    }
}
