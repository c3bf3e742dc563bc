using System;

namespace Common
{
    /// <summary>
    /// Used to create a directory.
    /// </summary>
    public class CreateDirectoryBody
    {
        /// <summary>
        /// Gets or sets the path which will be created.
        /// </summary>
        /// <value>Path to create on disk.</value>
        public String Path { get; set; }
    }
}
