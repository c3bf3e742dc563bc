using System;

namespace Common
{
    /// <summary>
    /// Represents basic authentication configuration.
    /// </summary>
    public class RemoteBasicAuthentication
    {
        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Common.RemoteBasicAuthentication"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public Boolean Enabled { get; set; }
    }
}
