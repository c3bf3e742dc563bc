using System;
using System.IO;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents a DriveInfo object.
    /// </summary>
    public class RemoteDriveInfo
    {
        /// <summary>
        /// Gets or sets the drive format.
        /// </summary>
        /// <value>The drive format.</value>
        public String DriveFormat { get; set; }

        /// <summary>
        /// Gets or sets the type of the drive.
        /// </summary>
        /// <value>The type of the drive.</value>
        public DriveType DriveType { get; set; }

        /// <summary>
        /// Gets or sets the free space.
        /// </summary>
        /// <value>The free space.</value>
        public Int64 FreeSpace { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public String Name { get; set; }

        /// <summary>
        /// Gets or sets the total size.
        /// </summary>
        /// <value>The total size.</value>
        public Int64 TotalSize { get; set; }

        /// <summary>
        /// Gets or sets the volume label.
        /// </summary>
        /// <value>The volume label.</value>
        public String VolumeLabel { get; set; }
    }
}
