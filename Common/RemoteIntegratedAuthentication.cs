using System;

namespace Common
{
    /// <summary>
    /// Represents integrated authentication configuration.
    /// </summary>
    public class RemoteIntegratedAuthentication
    {
        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Common.RemoteIntegratedAuthentication"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public Boolean Enabled { get; set; }
    }
}
