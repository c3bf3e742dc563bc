/*
 * Runs against the shared local SQLite database: logging and table creation, the statistics
 * writers, DB's insert, select, delete and column helpers, StatisticWatcher's readings and
 * DBLogCleanup's deletions. Each test picks out its own rows by a Guid, a tick value or a time
 * window, so rows from earlier runs or other tests don't match. Tests that call a Logging member
 * first run Logging's static constructor, which creates the database and its tables before DB is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace ControlPanelIntegrationCommon.Tests
{
    /// <summary>
    /// The local database is one shared file, so every test that touches it is in this collection.
    /// </summary>
    [Collection("Database")]
    public class DatabaseTests
    {
        [Fact]
        public void LoggingCreatesTheTablesAndWritesMessagesToLogEntries()
        {
            // The Guid makes the message unique, so the Single calls below find only this run's
            // entry; it holds no quote, so it fits inside the quoted SQL literal unchanged.
            var message = $"logged {Guid.NewGuid()}";
            Logging.Log.Warn(message);

            // sqlite_master lists every table; the five tables need only be among them, so other
            // tables may exist too.
            var tables = DB.Select("sqlite_master", "name", "WHERE type = 'table'")["name"];
            Assert.Subset(new HashSet<object>(tables), new HashSet<object> { "LogEntries", "DiskStatistics", "CpuStatistics", "MemoryStatistics", "SiteBandwidthStatistics" });
            var entry = DB.Select("LogEntries", new[] { "Level", "Logger", "Date" }, $"WHERE Message = '{message}'");
            Assert.Equal("Warn", entry["Level"].Single());
            Assert.Equal(nameof(ControlPanelIntegrationCommon), entry["Logger"].Single());
            // Date holds local DateTime ticks, and the entry must be from the last minute.
            Assert.InRange((long)entry["Date"].Single(), DateTime.Now.AddMinutes(-1).Ticks, DateTime.Now.Ticks);
        }

        [Fact]
        public void StatisticsWritersAddOneRowEachWithTicks()
        {
            // Every writer stamps DateRetrieved with DateTime.Now.Ticks, so BETWEEN before and
            // after matches only the rows written here; the site id is a tick value too, which
            // earlier runs won't have used.
            var before = DateTime.Now.Ticks;
            var siteId = DateTime.Now.Ticks;
            // Three days back, so a LogDate wrongly filled with the retrieval time would fail the
            // comparison.
            var logDate = DateTime.Today.AddDays(-3);
            Logging.LogDiskUsage("writer-test", 1000, 400);
            Logging.LogCpuUsage(12.5f);
            Logging.LogMemoryUsage(5000, 2000);
            Logging.LogSiteBandwidthUsage(777, siteId, "writer-site", logDate);
            var after = DateTime.Now.Ticks;

            var disk = DB.Select("DiskStatistics", new[] { "TotalDiskInBytes", "DiskUsageInBytes" }, $"WHERE DriveName = 'writer-test' AND DateRetrieved BETWEEN {before} AND {after}");
            Assert.Equal(new object[] { 1000L, 400L }, new[] { disk["TotalDiskInBytes"].Single(), disk["DiskUsageInBytes"].Single() });
            var cpu = DB.Select("CpuStatistics", "CpuUsagePercent", $"WHERE DateRetrieved BETWEEN {before} AND {after}");
            // The float comes back as a double; 12.5 is exact in binary, so equality holds.
            Assert.Equal(12.5, cpu["CpuUsagePercent"].Single());
            var memory = DB.Select("MemoryStatistics", new[] { "TotalMemoryInBytes", "MemoryUsageInBytes" }, $"WHERE DateRetrieved BETWEEN {before} AND {after}");
            Assert.Equal(new object[] { 5000L, 2000L }, new[] { memory["TotalMemoryInBytes"].Single(), memory["MemoryUsageInBytes"].Single() });
            var bandwidth = DB.Select("SiteBandwidthStatistics", new[] { "SiteName", "BandwidthUsage", "LogDate" }, $"WHERE SiteId = {siteId} AND DateRetrieved BETWEEN {before} AND {after}");
            Assert.Equal(new object[] { "writer-site", 777L, logDate.Ticks }, new[] { bandwidth["SiteName"].Single(), bandwidth["BandwidthUsage"].Single(), bandwidth["LogDate"].Single() });
        }

        [Fact]
        public void InsertTakesValuesAsParametersAndSelectAndDeleteHonourTheWhereClause()
        {
            Logging.Log.Info("Creating test table...");
            var table = "Entries" + Guid.NewGuid().ToString("N");
            DB.CreateTable(table, new[]
            {
                new DB.SqliteColumn { ColumnName = "ID", ColumnType = DB.DataType.INTEGER, PrimaryKey = true },
                new DB.SqliteColumn { ColumnName = "Name", ColumnType = DB.DataType.TEXT }
            });
            // A quote and SQL text in a value are stored verbatim, and LogEntries still exists
            // afterwards, which holds only if Insert passes values as parameters.
            DB.Insert(table, new Dictionary<string, object> { { "Name", "O'Brien); DROP TABLE LogEntries; --" } });
            DB.Insert(table, new Dictionary<string, object> { { "Name", "kept" } });

            // Inside a SQL literal a quote is written twice, so 'O''Brien%' matches names starting
            // with O'Brien.
            var found = DB.Select(table, new[] { "ID", "Name" }, "WHERE Name LIKE 'O''Brien%'");
            Assert.Equal("O'Brien); DROP TABLE LogEntries; --", found["Name"].Single());
            // The first row of a new table gets ID 1 from the INTEGER PRIMARY KEY.
            Assert.Equal(1L, found["ID"].Single());
            // A select that matches nothing gives null, not an empty result.
            Assert.Null(DB.Select(table, "Name", "WHERE Name = 'missing'"));

            // Only row 1 is deleted; the row named "kept" stays.
            DB.Delete(table, "WHERE ID = 1");
            Assert.Equal(new object[] { "kept" }, DB.Select(table, "Name")["Name"]);
        }

        [Fact]
        public void CreateTableRefusesTwoPrimaryKeysAndAddColumnAddsAColumn()
        {
            Logging.Log.Info("Creating test table...");
            var table = "Columns" + Guid.NewGuid().ToString("N");
            var twoKeys = Assert.Throws<Exception>(() => DB.CreateTable(table, new[]
            {
                new DB.SqliteColumn { ColumnName = "A", ColumnType = DB.DataType.INTEGER, PrimaryKey = true },
                new DB.SqliteColumn { ColumnName = "B", ColumnType = DB.DataType.INTEGER, PrimaryKey = true }
            }));
            Assert.Contains("More than one column is marked as a PRIMARY KEY", twoKeys.Message);
            // The table must not exist after the refusal, so the check runs before anything is
            // created.
            Assert.Null(DB.Select("sqlite_master", "name", $"WHERE name = '{table}'"));

            DB.CreateTable(table, new[] { new DB.SqliteColumn { ColumnName = "A", ColumnType = DB.DataType.INTEGER } });
            Assert.False(DB.ColumnExists(table, "Added"));
            DB.AddColumn(table, "Added", DB.DataType.REAL);
            Assert.True(DB.ColumnExists(table, "Added"));
        }

        [Fact]
        public void StatisticWatcherRecordsThisMachinesDiskMemoryAndCpu()
        {
            Logging.Log.Info("Reporting statistics...");
            var before = DateTime.Now.Ticks;
            // Each Run*Reporting call writes rows stamped with the current time, so the rows at or
            // after before are this run's.
            var watcher = new StatisticWatcher();
            watcher.RunDiskReporting();
            watcher.RunMemoryReporting();
            watcher.RunCpuReporting();
            var where = $"WHERE DateRetrieved >= {before}";

            var disk = DB.Select("DiskStatistics", new[] { "DriveName", "TotalDiskInBytes", "DiskUsageInBytes" }, where);
            // Expects a drive named "/", as on a Unix-like host.
            Assert.Contains("/", disk["DriveName"]);
            // For each drive the used bytes lie between 0 and its total.
            Assert.All(disk["TotalDiskInBytes"].Zip(disk["DiskUsageInBytes"], (total, used) => new[] { (long)total, (long)used }),
                values => Assert.InRange(values[1], 0L, values[0]));
            var memory = DB.Select("MemoryStatistics", new[] { "TotalMemoryInBytes", "MemoryUsageInBytes" }, where);
            // Single requires exactly one memory row in the window, with usage of at least 1 byte
            // and no more than the total.
            Assert.InRange((long)memory["MemoryUsageInBytes"].Single(), 1L, (long)memory["TotalMemoryInBytes"].Single());
            var cpu = DB.Select("CpuStatistics", "CpuUsagePercent", where);
            Assert.InRange((double)cpu["CpuUsagePercent"].Single(), 0d, 100d);
        }

        [Fact]
        public void DBLogCleanupRemovesRowsPastTheirWindowAndKeepsNewerOnes()
        {
            var now = DateTime.Now;
            // Rows 91 days old must go and rows 89 days old stay for the three machine tables; for
            // bandwidth, one year and a day must go and 300 days stay.
            var expired = new Dictionary<string, long>
            {
                { "CpuStatistics", now.AddDays(-91).Ticks },
                { "DiskStatistics", now.AddDays(-91).Ticks + 1 },
                { "MemoryStatistics", now.AddDays(-91).Ticks + 2 },
                { "SiteBandwidthStatistics", now.AddYears(-1).AddDays(-1).Ticks }
            };
            var kept = new Dictionary<string, long>
            {
                { "CpuStatistics", now.AddDays(-89).Ticks },
                { "DiskStatistics", now.AddDays(-89).Ticks + 1 },
                { "MemoryStatistics", now.AddDays(-89).Ticks + 2 },
                { "SiteBandwidthStatistics", now.AddDays(-300).Ticks }
            };
            Logging.Log.Info("Adding statistics to clean up...");
            foreach (var row in expired.Concat(kept))
                DB.Insert(row.Key, new Dictionary<string, object> { { "DateRetrieved", row.Value } });

            // The cleanup is not awaited, so the test polls once a second, for up to 60 seconds,
            // until every expired row is gone; disposing then stops the cleanup.
            using (var cleanup = new DBLogCleanup())
            {
                cleanup.Start();
                var deadline = DateTime.Now.AddSeconds(60);
                while (expired.Any(row => DB.Select(row.Key, "DateRetrieved", $"WHERE DateRetrieved = {row.Value}") != null) && DateTime.Now < deadline)
                    Thread.Sleep(1000);
            }

            // When the deadline passed with an expired row still present, this assertion fails.
            Assert.All(expired, row => Assert.Null(DB.Select(row.Key, "DateRetrieved", $"WHERE DateRetrieved = {row.Value}")));
            Assert.All(kept, row => Assert.NotNull(DB.Select(row.Key, "DateRetrieved", $"WHERE DateRetrieved = {row.Value}")));
        }
    }
}
