using System;

namespace Common
{
    /// <summary>
    /// Represents a Windows service installation.
    /// </summary>
    public class RemoteWindowsServiceInstall
    {
        /// <summary>
        /// Gets or sets the executable file path that the service will be associated to.
        /// </summary>
        /// <value>The exe file path.</value>
        public String ExeFilePath { get; set; }

        /// <summary>
        /// Gets or sets the name of the service.
        /// </summary>
        /// <value>The name of the service.</value>
        public String ServiceName { get; set; }
    }
}
