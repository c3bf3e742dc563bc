using System;

namespace Common.Response.Software
{
    /// <summary>
    /// Represents a version of php running on the server.
    /// </summary>
    public class RemotePhpVersion
    {
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public String Version { get; set; }

        /// <summary>
        /// Gets or sets the exe path.
        /// </summary>
        /// <value>The exe path.</value>
        public String ExePath { get; set; }
    }
}
