using System;

namespace Common
{
    /// <summary>
    /// Represents an http redirect setting.
    /// </summary>
    public class RemoteHttpRedirect
    {
        /// <summary>
        /// Gets or sets a value indicating whether is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public Boolean Enabled { get; set; }

        /// <summary>
        /// Gets or sets the destination.
        /// </summary>
        /// <value>The destination.</value>
        public String Destination { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the exact destination.
        /// </summary>
        /// <value><c>true</c> if exact destination; otherwise, <c>false</c>.</value>
        public Boolean ExactDestination { get; set; }

        /// <summary>
        /// Gets or sets the HTTP response status.
        /// </summary>
        /// <value>The HTTP response status.</value>
        public String HttpResponseStatus { get; set; }
    }
}
