using System;

namespace Common
{
    /// <summary>
    /// Represents the remote directory browsing configuration.
    /// </summary>
    public class RemoteDirectoryBrowsing
    {
        /// <summary>
        /// Gets or sets a value indicating whether the directory browsing is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public Boolean Enabled { get; set; }
    }
}
