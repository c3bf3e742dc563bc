using System;

namespace Common
{
    /// <summary>
    /// The IIS FTP authorization permissions.
    /// </summary>
    [Flags]
    public enum FtpPermissions
    {
        Read = 1,
        Write = 2
    }
}
