using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlPanelIntegrationCommon
{
    /// <summary>
    /// The library's logger, writing to the console and to the LogEntries table of the local
    /// database, and the writers of the statistics tables. Dates are stored as DateTime ticks in
    /// local time, which is what DBLogCleanup and SiteBandwidthWatcher query.
    /// </summary>
    public static class Logging
    {
        public static readonly Logger Log;

        static Logging()
        {
            // LogEntries' columns, each with the NLog layout that fills it.
            var columns = new Dictionary<string, string>
            {
                { "CallSite", "${callsite}" },
                { "Date", "${ticks}" },
                { "Exception", "${exception:format=tostring}" },
                { "Level", "${level}" },
                { "Logger", "${logger}" },
                { "MachineName", "${machinename}" },
                { "Message", "${message}" },
                { "StackTrace", "${stacktrace}" },
                { "Thread", "${threadid}" },
                { "Username", "${environment-user}" }
            };
            var databaseTarget = new DatabaseTarget("database")
            {
                DBProvider = "System.Data.SQLite.SQLiteConnection, System.Data.SQLite",
                ConnectionString = DB.LOG_CONNECTION_STRING,
                CommandText = $"INSERT INTO LogEntries ({string.Join(",", columns.Keys)}) VALUES ({string.Join(",", columns.Keys.Select(c => "@" + c))})"
            };
            foreach (var column in columns)
                databaseTarget.Parameters.Add(new DatabaseParameterInfo("@" + column.Key, column.Value));

            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels(new ConsoleTarget("console"));
            configuration.AddRuleForAllLevels(databaseTarget);
            LogManager.Configuration = configuration;
            Log = LogManager.GetLogger(nameof(ControlPanelIntegrationCommon));

            // The database's folder and tables must exist before the first message is written; a
            // failure is logged rather than thrown, so logging to the console still works.
            try
            {
                ConfigurationManager.GetOrCreateConfigDirectory("integrationtools.db");
                DB.CreateDbIfNotExists();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to create the local database");
            }
        }

        public static void LogDiskUsage(string driveName, long totalDiskInBytes, long diskUsageInBytes)
        {
            DB.Insert("DiskStatistics", new Dictionary<string, object>
            {
                { "DateRetrieved", DateTime.Now.Ticks },
                { "DriveName", driveName },
                { "TotalDiskInBytes", totalDiskInBytes },
                { "DiskUsageInBytes", diskUsageInBytes }
            });
        }

        public static void LogCpuUsage(float cpuUsagePercent)
        {
            DB.Insert("CpuStatistics", new Dictionary<string, object>
            {
                { "DateRetrieved", DateTime.Now.Ticks },
                { "CpuUsagePercent", cpuUsagePercent }
            });
        }

        public static void LogMemoryUsage(long totalMemoryInBytes, long memoryUsageInBytes)
        {
            DB.Insert("MemoryStatistics", new Dictionary<string, object>
            {
                { "DateRetrieved", DateTime.Now.Ticks },
                { "TotalMemoryInBytes", totalMemoryInBytes },
                { "MemoryUsageInBytes", memoryUsageInBytes }
            });
        }

        public static void LogSiteBandwidthUsage(long bandwidthUsage, long siteId, string siteName, DateTime logDate)
        {
            DB.Insert("SiteBandwidthStatistics", new Dictionary<string, object>
            {
                { "SiteId", siteId },
                { "SiteName", siteName },
                { "BandwidthUsage", bandwidthUsage },
                { "DateRetrieved", DateTime.Now.Ticks },
                { "LogDate", logDate.Ticks }
            });
        }
    }
}
