/*
 * Reads a drive's size and used space from DriveInfo, used being total size minus total free
 * space: 500 GB total with 120 GB free gives 380 GB.
 */
using System;
using System.IO;

namespace ControlPanelIntegrationCommon.Remote.OS.Statistics
{
    public static class Diskspace
    {
        public static long GetTotalDiskInBytes(String driveName)
        {
            return new DriveInfo(driveName).TotalSize;
        }

        public static long GetDiskUsageInBytes(String driveName)
        {
            var drive = new DriveInfo(driveName);
            return drive.TotalSize - drive.TotalFreeSpace;
        }
    }
}
