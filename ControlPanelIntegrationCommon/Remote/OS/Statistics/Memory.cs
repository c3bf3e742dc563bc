/*
 * Reads physical memory through Visual Basic's ComputerInfo, used being total minus available: 16
 * GiB total with 6 GiB available gives 10 GiB, cast from ulong to long.
 */
using System;
using Microsoft.VisualBasic.Devices;

namespace ControlPanelIntegrationCommon.Remote.OS.Statistics
{
    public static class Memory
    {
        public static long GetTotalMemoryInBytes()
        {
            return (long)new ComputerInfo().TotalPhysicalMemory;
        }

        public static long GetMemoryUsageInBytes()
        {
            var computerInfo = new ComputerInfo();
            return (long)(computerInfo.TotalPhysicalMemory - computerInfo.AvailablePhysicalMemory);
        }
    }
}
