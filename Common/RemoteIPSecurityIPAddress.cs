using System;

namespace Common
{
    /// <summary>
    /// An IP address for the restrictions section.
    /// </summary>
    public class RemoteIPSecurityIPAddress
    {
        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        /// <value>The IP address.</value>
        public String IPAddress { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Common.RemoteIPSecurityIPAddress"/> is allowed.
        /// </summary>
        /// <value><c>true</c> if allowed; otherwise, <c>false</c>.</value>
        public Boolean Allowed { get; set; }
    }
}
