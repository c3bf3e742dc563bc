using System;
using System.Diagnostics;
using System.Threading;

namespace ControlPanelIntegrationCommon.Remote.OS.Statistics
{
    public static class CPU
    {
        /// <summary>
        /// The processor time of all processors in percent. A counter's first sample always reads
        /// 0, so the value is the second sample, taken one second later.
        /// </summary>
        public static float GetCpuUsage()
        {
            using (var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                counter.NextValue();
                Thread.Sleep(1000);
                return counter.NextValue();
            }
        }
    }
}
