using System;

namespace Common
{
    /// <summary>
    /// Represents the information required to unzip a file.
    /// </summary>
    public class UnzipBody
    {
        /// <summary>
        /// Gets or sets the source file to be unzipped.
        /// </summary>
        /// <value>The source.</value>
        public String Source { get; set; }

        /// <summary>
        /// Gets or sets the destination to save the files to.
        /// </summary>
        /// <value>The destination.</value>
        public String Destination { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to include the base directory in the decompression.
        /// </summary>
        /// <value><c>true</c> if include base directory; otherwise, <c>false</c>.</value>
        public bool IncludeBaseDirectory { get; set; }
    }
}
