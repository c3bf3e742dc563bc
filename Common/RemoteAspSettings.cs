using System;

namespace Common
{
    /// <summary>
    /// Represents the Asp.Net configuration settings.
    /// </summary>
    public class RemoteAspSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether to allow client debugging.
        /// </summary>
        /// <value><c>true</c> if allow client debug; otherwise, <c>false</c>.</value>
        public Boolean AllowClientDebug { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to send errors to browser.
        /// </summary>
        /// <value><c>true</c> if send errors to browser; otherwise, <c>false</c>.</value>
        public Boolean SendErrorsToBrowser { get; set; }
    }
}
