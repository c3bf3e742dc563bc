using System;

namespace Common
{
    /// <summary>
    /// Used to move a directory on the file system.
    /// </summary>
    public class MoveDirectoryBody
    {
        /// <summary>
        /// Gets or sets the source directory.
        /// </summary>
        /// <value>The source directory.</value>
        public String SourceDirectory { get; set; }
        /// <summary>
        /// Gets or sets the destination directory.
        /// </summary>
        /// <value>The destination directory.</value>
        public String DestinationDirectory { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to overwrite or not.
        /// </summary>
        /// <value><c>true</c> if overwrite; otherwise, <c>false</c>.</value>
        public Boolean Overwrite { get; set; }
    }
}
