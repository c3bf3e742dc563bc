using System;

namespace Common
{
    /// <summary>
    /// Represetnts the IIS Compression configuration.
    /// </summary>
    public class RemoteCompression
    {
        /// <summary>
        /// Gets or sets a value indicating whether the static compression is enabled.
        /// </summary>
        /// <value><c>true</c> if static compression; otherwise, <c>false</c>.</value>
        public Boolean StaticCompression { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the dynamic is enabled.
        /// </summary>
        /// <value><c>true</c> if dynamic compression; otherwise, <c>false</c>.</value>
        public Boolean DynamicCompression { get; set; }
    }
}
