using System;

namespace Common
{
    /// <summary>
    /// Represents the default document configuration for IIS.
    /// </summary>
    public class RemoteDefaultDocument
    {
        /// <summary>
        /// Gets or sets the document.
        /// </summary>
        /// <value>The document.</value>
        public String Document { get; set; }
    }
}
