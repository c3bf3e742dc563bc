/*
 * Drives the IIS bandwidth watcher and log cleanup against a fake IIS layout. Each test instance
 * points the windir variable at a new temporary folder and writes an applicationHost.config there
 * listing sites, whose log directory expands from TEST_LOG_ROOT. It also lays out a W3SVC folder
 * for each site under that directory. Results are read from the SiteBandwidthStatistics table, so
 * the class joins the Database collection and runs apart from other classes in it. Site ids start
 * at a random value so rows from different runs do not meet. The watcher works in the background,
 * so tests poll the table up to a deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ControlPanelIntegrationCommon.Tests
{
    /// <summary>
    /// Site bandwidth, the applicationHost watch and IIS log zipping, on an applicationHost.config
    /// and W3C logs written under a temporary windir.
    /// </summary>
    [Collection("Database")]
    public class IisTests
    {
        /// <summary>
        /// Yesterday's date in the six-digit form used in u_ex log names, which marks the log the
        /// watcher should total.
        /// </summary>
        private static readonly string yesterday = DateTime.Now.AddDays(-1).ToString("yyMMdd");
        private readonly string logRoot;
        /// <summary>
        /// A random base id with room for the offsets of up to 3 that the tests add, so the sums
        /// stay below int.MaxValue.
        /// </summary>
        private readonly long firstSiteId = new Random().Next(1000000, int.MaxValue - 10);

        public IisTests()
        {
            var windir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            logRoot = Path.Combine(windir, "logs");
            Directory.CreateDirectory(Path.Combine(windir, "System32", "inetsrv", "config"));
            // These variables are process-wide; the code under test reads them to find
            // applicationHost.config and to expand the log directory.
            Environment.SetEnvironmentVariable("windir", windir);
            Environment.SetEnvironmentVariable("TEST_LOG_ROOT", logRoot);
        }

        private void writeSites(params long[] siteIds)
        {
            var sites = string.Concat(siteIds.Select(id => $"<site name=\"site{id}\" id=\"{id}\" />"));
            // The logFile directory is left as %TEST_LOG_ROOT%, so the code under test must expand
            // environment variables to find the logs.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "inetsrv", "config", "applicationHost.config"),
                $"<configuration><system.applicationHost><sites>{sites}<siteDefaults><logFile directory=\"%TEST_LOG_ROOT%\" /></siteDefaults></sites></system.applicationHost></configuration>");
        }

        private string writeLog(long siteId, string name, params string[] lines)
        {
            var path = Path.Combine(logRoot, $"W3SVC{siteId}", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }

        private static List<object> bandwidthOf(long siteId)
        {
            // The null-conditional makes the result null when DB.Select returns null, which the
            // tests read as no row for the site yet.
            return DB.Select("SiteBandwidthStatistics", "BandwidthUsage", $"WHERE SiteId = {siteId}")?["BandwidthUsage"];
        }

        private static void waitFor(Func<bool> condition, int seconds)
        {
            // Polls every quarter second until the condition holds or the deadline passes, and
            // returns either way. The assertions that follow decide whether the wait was enough.
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(250);
        }

        [Fact]
        public void SiteBandwidthWatcherTotalsYesterdaysLogOncePerSite()
        {
            // Four sites cover four cases: a log to total, no log folder at all, a log only for
            // another day, and a total already recorded.
            long logged = firstSiteId, noFolder = firstSiteId + 1, noLogForYesterday = firstSiteId + 2, recorded = firstSiteId + 3;
            writeSites(logged, noFolder, noLogForYesterday, recorded);
            // Lines before the first #Fields header are skipped, and each header sets the columns
            // for the lines after it. Under the first header, sc-bytes and cs-bytes are the fifth
            // and sixth fields: 100 + 20, then a dash counts nothing plus 30, and the short line
            // is dropped. The second header reorders the columns, so the last line adds 1000 +
            // 2000. The total is 120 + 30 + 3000 = 3150.
            writeLog(logged, $"u_ex{yesterday}.log",
                "#Software: Microsoft Internet Information Services 10.0",
                "1 2 3 4",
                "#Fields: date time s-ip cs-method sc-bytes cs-bytes time-taken",
                "2024-01-01 00:00:01 10.0.0.1 GET 100 20 5",
                "2024-01-01 00:00:02 10.0.0.1 GET - 30 5",
                "2024-01-01 00:00:03 short",
                "#Fields: date time cs-bytes s-ip sc-bytes",
                "2024-01-01 00:00:04 1000 10.0.0.1 2000");
            // This site has a log only for another day, so it must get a row of 0.
            writeLog(noLogForYesterday, "u_ex000101.log", "#Fields: date time cs-bytes sc-bytes", "2000-01-01 00:00:00 5 5");
            writeLog(recorded, $"u_ex{yesterday}.log", "#Fields: date time cs-bytes sc-bytes", "2024-01-01 00:00:00 5 5");
            // A row for yesterday already exists with 42. It must be kept as it is and not added
            // to, so each site is totalled once per day.
            Logging.LogSiteBandwidthUsage(42, recorded, $"site{recorded}", DateTime.Now.AddDays(-1).Date);
            Directory.CreateDirectory(@"C:\Windows\Sysnative\inetsrv\config");

            using (var watcher = new SiteBandwidthWatcher())
            {
                watcher.Start();
                // Waits up to 30 seconds for one site's row as the sign that the pass has run;
                // leaving the using block disposes the watcher before the checks.
                waitFor(() => bandwidthOf(noLogForYesterday) != null, 30);
            }

            Assert.Equal(new object[] { 3150L }, bandwidthOf(logged));
            // A site with no log folder still gets a row, with 0.
            Assert.Equal(new object[] { 0L }, bandwidthOf(noFolder));
            Assert.Equal(new object[] { 0L }, bandwidthOf(noLogForYesterday));
            Assert.Equal(new object[] { 42L }, bandwidthOf(recorded));
        }

        [Fact]
        public void AppHostChangePurgesTheBandwidthOfRemovedSites()
        {
            long kept = firstSiteId, removed = firstSiteId + 1;
            // The watcher watches this file, and appending to it below is what prompts it to
            // reread the site list.
            var watchedConfig = Path.Combine(@"C:\Windows\Sysnative\inetsrv\config", "applicationHost.config");
            Directory.CreateDirectory(Path.GetDirectoryName(watchedConfig));
            File.WriteAllText(watchedConfig, "<configuration />");
            writeSites(kept, removed);

            using (var watcher = new SiteBandwidthWatcher())
            {
                watcher.Start();
                waitFor(() => bandwidthOf(kept) != null && bandwidthOf(removed) != null, 30);
                Assert.NotNull(bandwidthOf(removed));

                // The site list is rewritten first and only then is the watched file touched, so
                // the new list is in place when the change is seen.
                writeSites(kept);
                File.AppendAllText(watchedConfig, "<!-- site removed -->");
                waitFor(() => bandwidthOf(removed) == null, 30);
            }

            Assert.Null(bandwidthOf(removed));
            Assert.NotNull(bandwidthOf(kept));
        }

        [Fact]
        public void ZipIisLogsArchivesOldLogsAndKeepsNewerFiles()
        {
            long noFolder = firstSiteId, withLogs = firstSiteId + 1;
            writeSites(noFolder, withLogs);
            // notes.txt and the old log are aged to ten days, past the seven-day limit, while
            // yesterday's log keeps its current time.
            var oldLog = writeLog(withLogs, "u_ex000101.log", "old");
            var newLog = writeLog(withLogs, $"u_ex{yesterday}.log", "new");
            var oldOther = writeLog(withLogs, "notes.txt", "other");
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(oldOther, DateTime.Now.AddDays(-10));

            // The site without a log folder must not make the cleanup fail.
            new CleanupManager().zipIisLogs(7);

            // Exactly one archive, named after the site, is made in the site's own log folder.
            var archive = Directory.GetFiles(Path.GetDirectoryName(oldLog), $"site{withLogs}_*.zip").Single();
            using (var zip = Ionic.Zip.ZipFile.Read(archive))
                Assert.Equal(new[] { "u_ex000101.log" }, zip.EntryFileNames);
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(newLog));
            // notes.txt is as old as the zipped log but is left in place, so only log files are
            // archived.
            Assert.True(File.Exists(oldOther));
        }
    }
}
