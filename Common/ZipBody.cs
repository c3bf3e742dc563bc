using System;

namespace Common
{
    /// <summary>
    /// Used to zip up a file.
    /// </summary>
    public class ZipBody
    {
        /// <summary>
        /// Gets or sets the sources to compress and include.
        /// </summary>
        /// <value>The sources.</value>
        public String[] Sources { get; set; }

        /// <summary>
        /// Gets or sets the destination where the compressed file will be saved.
        /// </summary>
        /// <value>The destination.</value>
        public String Destination { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include the base directory in the compression.
        /// </summary>
        /// <value><c>true</c> if include base directory; otherwise, <c>false</c>.</value>
        public bool IncludeBaseDirectory { get; set; }

    }
}
