using System;

namespace Common
{
    /// <summary>
    /// Remote windows update install result.
    /// </summary>
    public class RemoteWindowsUpdateInstallResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether a reboot is required.
        /// </summary>
        /// <value><c>true</c> if this instance is reboot required; otherwise, <c>false</c>.</value>
        public Boolean IsRebootRequired { get; set; }
    }
}
