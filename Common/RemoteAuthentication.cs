using System;

namespace Common
{
    /// <summary>
    /// Represents the IIS IP Address and Domain Restriction section.
    /// </summary>
    public class RemoteAuthentication
    {
        /// <summary>
        /// Gets or sets a list of allowed client ip addresses.
        /// </summary>
        /// <value>The allowed client i ps.</value>
        public String[] AllowedClientIPs { get; set; }
    }
}
