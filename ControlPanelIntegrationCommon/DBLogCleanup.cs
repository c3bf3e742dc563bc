/*
 * Prunes old statistics rows from the SQLite database 30 seconds after Start and then once a day.
 * CPU, disk and memory rows older than 90 days are removed, and site bandwidth rows older than a
 * year.
 */
using System;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public class DBLogCleanup : IDisposable
    {
        private Timer timer = null;

        public void Start()
        {
            if (timer != null)
                throw new InvalidOperationException("Unable to start DBLogCleanup. The DBLogCleanup timer has already been started.");

            var dueTime = TimeSpan.FromSeconds(30);
            var interval = TimeSpan.FromDays(1);
            Logging.Log.Info($"Scheduling db log cleanup [First db cleanup: {dueTime}] [Cleanup interval: {interval}]...");
            timer = new Timer(cleanupDBLogs, null, dueTime, interval);
            Logging.Log.Info("DB cleanup scheduled");
        }

        private static void cleanupDBLogs(object state)
        {
            try
            {
                // DateRetrieved holds DateTime ticks, so the cutoff is the tick count of now minus
                // 90 days. DB.Delete rethrows, so a failure on one table skips the tables after it
                // until the next day's run.
                DB.Delete("CpuStatistics", $"WHERE DateRetrieved <= {DateTime.Now.AddDays(-90).Ticks}");
                DB.Delete("DiskStatistics", $"WHERE DateRetrieved <= {DateTime.Now.AddDays(-90).Ticks}");
                DB.Delete("MemoryStatistics", $"WHERE DateRetrieved <= {DateTime.Now.AddDays(-90).Ticks}");
                DB.Delete("SiteBandwidthStatistics", $"WHERE DateRetrieved <= {DateTime.Now.AddYears(-1).Ticks}");
            }
            catch (Exception e)
            { Logging.Log.Error(e, "Error in db log cleanup task"); }
        }

        public void Dispose()
        {
            timer?.Dispose(); timer = null;
        }
    }
}
