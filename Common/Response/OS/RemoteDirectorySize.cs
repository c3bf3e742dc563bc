using System;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents a directory size in bytes.
    /// </summary>
    public class RemoteDirectorySize
    {
        /// <summary>
        /// The size of the directory in bytes.
        /// </summary>
        public Int64 DirectorySize { get; set; }
    }
}
