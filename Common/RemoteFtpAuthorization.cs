using System;

namespace Common
{
    /// <summary>
    /// Represents the FTP authorization section.
    /// </summary>
    public class RemoteFtpAuthorization
    {
        /// <summary>
        /// The ftp authorization user.
        /// </summary>
        public String Users { get; set; }

        /// <summary>
        /// The permissions.
        /// </summary>
        public FtpPermissions Permissions { get; set; }
    }
}
