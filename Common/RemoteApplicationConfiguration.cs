using System;

namespace Common
{
    /// <summary>
    /// Holds only the installation id shown below.
    /// </summary>
    public class RemoteApplicationConfiguration
    {
        /// <summary>
        /// The AWX Install Id.
        /// </summary>
        public Guid InstallationId { get; set; }
    }
}
