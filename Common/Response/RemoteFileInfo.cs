using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Common.Response
{
    /// <summary>
    /// Represents a File on a remote server.
    /// </summary>
    [DataContract]
    public class RemoteFileInfo
    {
        /// <summary>
        /// Initializes an empty instace of the <see cref="Common.Response.RemoteFileInfo"/> class.
        /// </summary>
        public RemoteFileInfo()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Common.Response.RemoteFileInfo"/> class.
        /// </summary>
        /// <param name="fileInfo">File info.</param>
        public RemoteFileInfo(FileInfo fileInfo)
        {
            // A missing file sets only Exists. Names stay null, the dates stay null and FileLength
            // stays 0.
            if (fileInfo.Exists)
            {
                // Version data is read from disk by full path, and both version strings may be
                // null for files that have no version resource.
                var fileVersion = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                ProductVersion = fileVersion.ProductVersion;
                FileVersion = fileVersion.FileVersion;

                Name = fileInfo.Name;
                DirectoryName = fileInfo.DirectoryName;
                FullName = fileInfo.FullName;
                CreationTimeUtc = fileInfo.CreationTimeUtc;
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                FileLength = fileInfo.Length;
                // This branch runs only when the file exists, so the value here is always true.
                Exists = fileInfo.Exists;
            }
            else
            {
                // Set explicitly so a missing file is reported the same way as an instance built
                // with the empty constructor.
                Exists = false;
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public String Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the directory.
        /// </summary>
        /// <value>The name of the directory.</value>
        [DataMember]
        public String DirectoryName { get; set; }

        /// <summary>
        /// Gets or sets the full path of the file.
        /// </summary>
        /// <value>The full file path.</value>
        [DataMember]
        public String FullName { get; set; }

        /// <summary>
        /// Gets or sets the creation time UTC.
        /// </summary>
        /// <value>The creation time UTC.</value>
        [DataMember]
        public DateTime? CreationTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the last write time UTC.
        /// </summary>
        /// <value>The last write time UTC.</value>
        [DataMember]
        public DateTime? LastWriteTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the length of the file in bytes.
        /// </summary>
        /// <value>The length of the file.</value>
        [DataMember]
        public Int64 FileLength { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the file [exists].
        /// </summary>
        /// <value><c>true</c> if the file [exists]; otherwise, <c>false</c>.</value>
        [DataMember]
        public Boolean Exists { get; set; }

        /// <summary>
        /// Gets or sets the product version from the FileVersion object.
        /// </summary>
        /// <value>The product version.</value>
        [DataMember]
        public String ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the file version from the FileVersion object.
        /// </summary>
        /// <value>The file version.</value>
        [DataMember]
        public String FileVersion { get; set; }
    }
}
