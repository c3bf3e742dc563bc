/*
 * Logs disk, memory and CPU usage on a one-minute timer whose first tick comes one minute after
 * Start. A tick runs the three reports unless the C: drive is short of free space; in that case
 * reporting is suspended for a day. Any error in a tick is caught and logged as a warning, and
 * each report also catches its own errors, so one failing report does not stop the others.
 */
using ControlPanelIntegrationCommon.Remote.OS.Statistics;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public class StatisticWatcher : IDisposable
    {
        /// <summary>
        /// A non-null timer marks the watcher as started; Dispose clears it, after which Start may
        /// be called again.
        /// </summary>
        private Timer timer = null;
        /// <summary>
        /// The default value means reports run on every tick; otherwise it holds when low space was
        /// found, and ticks are skipped until a day after that.
        /// </summary>
        private DateTime lastChecked = default(DateTime);

        public void Start()
        {
            if (timer != null)
                throw new InvalidOperationException("Unable to start StatisticWatcher. The StatisticWatcher has already been started.");

            // Timer callbacks run on thread-pool threads and can overlap if a tick takes longer
            // than a minute.
            timer = new Timer(getStatistics, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        private void getStatistics(object state)
        {
            try
            {
                if (lastChecked == default(DateTime) || (DateTime.Now > lastChecked.AddDays(1)))
                {
                    // If no drive is named C:\, nothing is reported and lastChecked stays as it
                    // is.
                    var diskInfo = DriveInfo.GetDrives().SingleOrDefault(d => d.Name == @"C:\");

                    if (diskInfo != null)
                    {

                        // Check free diskspace on the system drive
                        if (diskInfo.TotalFreeSpace < 31457280)
                        {
                            // Skip statistics for a day
                            lastChecked = DateTime.Now;
                            Logging.Log.Error("Cannot get machine statistics: Out of Diskspace");
                        }
                        else
                        {
                            // Resetting to the default means every following tick reports again.
                            lastChecked = default(DateTime);

                            RunDiskReporting();
                            RunMemoryReporting();
                            RunCpuReporting();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.Warn(ex, "Error getting statistics");
            }
        }

        public void RunDiskReporting()
        {
            // Only fixed drives that are ready are reported; the single try means an error on one
            // drive stops reporting for the drives after it.
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady & d.DriveType == DriveType.Fixed);

            try
            {
                foreach (var drive in drives)
                {
                    Logging.LogDiskUsage(drive.Name, Diskspace.GetTotalDiskInBytes(drive.Name), Diskspace.GetDiskUsageInBytes(drive.Name));
                }
            }
            catch (Exception ex)
            {
                Logging.Log.Warn(ex, "Error Getting Value From Diskspace Performance Counter");
            }
        }

        public void RunCpuReporting()
        {
            try
            {
                Logging.LogCpuUsage(CPU.GetCpuUsage());
            }
            catch (Exception ex)
            {
                Logging.Log.Warn(ex, "Error Getting Value From CPU Performance Counter");
            }
        }

        public void RunMemoryReporting()
        {
            try
            {
                Logging.LogMemoryUsage(Memory.GetTotalMemoryInBytes(), Memory.GetMemoryUsageInBytes());
            }
            catch (Exception ex)
            {
                Logging.Log.Warn(ex, "Error running Memory Reporting");
            }
        }

        public void Dispose()
        {
            // Stops future ticks; a callback already running still completes.
            timer?.Dispose();
            timer = null;
        }
    }
}
