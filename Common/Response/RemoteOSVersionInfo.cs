using System;

namespace Common.Response
{
    /// <summary>
    /// Represents the OS information.
    /// </summary>
    public class RemoteOSVersionInfo
    {
        /// <summary>
        /// Gets or sets the OS version.
        /// </summary>
        /// <value>The OS version.</value>
        public OperatingSystem OSVersion { get; set; }
    }
}
