/*
 * Records each IIS site's bandwidth for the previous day by summing the cs-bytes and sc-bytes
 * columns of that day's W3C log and passing the total to Logging.LogSiteBandwidthUsage. Start
 * subscribes to app-host changes, which delete stored rows for site ids that are no longer
 * configured. It also launches a long-running task that checks every site once and then
 * reschedules itself for 1 AM the next day using Task.Delay. A site is skipped when
 * SiteBandwidthStatistics already has rows for yesterday. Dispose cancels the pending delay and
 * unsubscribes.
 */
using ControlPanelIntegrationCommon.Remote;
using ControlPanelIntegrationCommon.Remote.OS.Statistics;
using Microsoft.Web.Administration;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace ControlPanelIntegrationCommon
{
    public class SiteBandwidthWatcher : IDisposable
    {
        /// <summary>
        /// Meant to be called once: a second call subscribes the handler again and starts a second
        /// scheduling chain.
        /// </summary>
        public void Start()
        {
            AppHostMonitor.OnAppHostChanged += AppHostMonitor_OnAppHostChanged;

            // Start task after initial app host configuration to check bandwidth
            new Task(getSiteBandwidthStatistics, TaskCreationOptions.LongRunning).Start();
        }

        /// <summary>
        /// Runs on every app-host change with the new ServerManager. For example, sites 1 and 3
        /// produce "WHERE SiteId NOT IN (1,3)", which removes rows for every other id; failures are
        /// only logged.
        /// </summary>
        private void AppHostMonitor_OnAppHostChanged(object sender, ServerManager e)
        {
            try
            {
                // deleting site bandwidth logs for sites that no longer exist
                var siteIds = e.Sites.Select(s => s.Id).ToArray();
                DB.Delete("SiteBandwidthStatistics", $"WHERE SiteId NOT IN ({string.Join(",", siteIds)})");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Error cleaning up Site Bandwidth Usage for non-existent IIS Site Ids");
            }
        }

        /// <summary>
        /// Cancelled by Dispose so the pending 1 AM delay ends and no further run is chained.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Any exception in the site loop is logged, and the next run is still scheduled below.
        /// </summary>
        private void getSiteBandwidthStatistics()
        {
            Logging.Log.Info("Running site bandwidth statistics check");

            var hoursUntilTomorrow = TimeSpan.Zero;
            Dictionary<string, List<object>> existingSiteBandWidthStat = null;
            DateTime date;

            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    foreach (var site in serverManager.Sites)
                    {
                        Logging.Log.Info($"Getting site bandwidth logs for {site.Name} {site.Id}");

                        // Selects rows whose LogDate ticks fall from yesterday's midnight up to,
                        // but not including, today's midnight, so a run at any hour checks the
                        // same whole day.
                        existingSiteBandWidthStat = DB.Select("SiteBandwidthStatistics", new List<string>
                        {
                            "SiteId",
                            "DateRetrieved"
                        }, $"WHERE SiteId = {site.Id} AND LogDate >= {DateTime.Now.AddDays(-1).Date.Ticks} AND LogDate < {DateTime.Now.Date.Ticks}");


                        // An existing row for yesterday means this site has already been
                        // processed.
                        if (existingSiteBandWidthStat != null && existingSiteBandWidthStat.Count > 0)
                        {
                            Logging.Log.Info($"{existingSiteBandWidthStat.Count} Site Bandwidth Logs already found for {site.Name} yesterday");

                            continue;
                        }

                        Logging.Log.Info($"No Site Bandwidth logs found for {site.Name} yesterday. Running bandwidth calculation");

                        try
                        {
                            long bytesUsedByWebsite = 0;
                            // IIS keeps each site's logs in <log directory>\W3SVC<site id>; the
                            // configured directory may contain environment variables, so they are
                            // expanded first.
                            string siteLogPath = Path.Combine(Environment.ExpandEnvironmentVariables(site.LogFile.Directory), "W3SVC" + site.Id);
                            date = DateTime.Now.AddDays(-1).Date;
                            string dateStr = date.ToString("yyMMdd");
                            // Matching uses Contains, so any .log file whose name includes the
                            // six-digit yyMMdd date qualifies.
                            var logFiles = new DirectoryInfo(siteLogPath).GetFiles("*.log").Where(l => l.Name.Contains(dateStr));

                            // No matching file records zero usage. More than one match only logs a
                            // warning and records nothing for the site.
                            if (logFiles.Count() == 0)
                            {
                                Logging.LogSiteBandwidthUsage(0, site.Id, site.Name, DateTime.Now.AddDays(-1).Date);

                            }
                            else if (logFiles.Count() > 1)
                            {
                                Logging.Log.Warn($"Multiple log files found for specified date {dateStr}");
                            }
                            else
                            {
                                bytesUsedByWebsite = calculateBandwidth(logFiles.First().FullName);
                                Logging.LogSiteBandwidthUsage(bytesUsedByWebsite, site.Id, site.Name, DateTime.Now.AddDays(-1).Date);
                            }
                        }
                        catch (System.IO.DirectoryNotFoundException)
                        {
                            // if no directory, count this website's bandwidth as 0 for the day
                            Logging.LogSiteBandwidthUsage(0, site.Id, site.Name, DateTime.Now.AddDays(-1).Date);
                        }
                        catch (Exception ex)
                        {
                            Logging.Log.Warn(ex, $"Error getting site bandwidth statistics for Site {site.Name}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Error getting site bandwidth statistics");
            }

            // Targets 1 AM tomorrow. For example, a run at 22:30 waits 2.5 hours, and a run at
            // 00:30 waits 24.5 hours rather than 30 minutes.
            date = DateTime.Now.Date;
            date = date.AddDays(1);
            // Get time until tomorrow at 1 am
            hoursUntilTomorrow = date.AddHours(1) - DateTime.Now;

            try
            {
                // Each run chains the next through a continuation instead of a loop, and
                // NotOnCanceled ends the chain once Dispose cancels the token. The catch covers
                // only this synchronous call, because the delay is not awaited.
                Task.Delay(hoursUntilTomorrow, cancellationTokenSource.Token)
                    .ContinueWith(_ =>
                    {
                        getSiteBandwidthStatistics();
                    }, TaskContinuationOptions.NotOnCanceled);
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Sums request and response bytes over the data lines of one W3C log, reading a temporary
        /// copy when the live file cannot be opened.
        /// </summary>
        private static long calculateBandwidth(string logFile)
        {
            FileStream file;
            bool usingTempFile = false;
            // The copy sits next to the original with a .temp suffix and is deleted in the finally
            // block below.
            string tempFile = logFile + ".temp";
            try
            {
                // Try opening the file in read-only. This will NOT work if the log file is locked,
                // which, especially during the daytime, may be the case.
                file = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch
            {
                // A lock test failed for the original log file, so create a copy of the
                // log file and read that instead. This add substantially to the run time, but it works.
                File.Copy(logFile, tempFile, true);
                file = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                usingTempFile = true;
            }

            long logFileBandwidth = 0;
            try
            {
                using (file)
                {
                    var reader = new StreamReader(file);
                    bool fieldRead = false;
                    int lastByteFieldIndex = 0;
                    int sc_bytes = -1;
                    int cs_bytes = -1;
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        var record = line.Split(' ');

                        // Each #Fields directive resets and relearns the column positions, because
                        // a log can change its field layout partway through.
                        if (line.StartsWith("#Fields", StringComparison.Ordinal))
                        {
                            // Starts at -2 so the "#Fields:" token becomes -1 and the first field
                            // name becomes 0, matching the data columns. For example, "#Fields:
                            // date time cs-bytes sc-bytes" gives cs-bytes 2 and sc-bytes 3.
                            var fieldIndex = -2;
                            fieldRead = false;
                            lastByteFieldIndex = 0;
                            sc_bytes = -1;
                            cs_bytes = -1;

                            foreach (var field in record)
                            {
                                switch (field)
                                {
                                    case "sc-bytes":
                                        fieldIndex++;
                                        sc_bytes = fieldIndex;
                                        // lastByteFieldIndex keeps the larger byte column index, so
                                        // the length check below guarantees both columns exist.
                                        if (sc_bytes > lastByteFieldIndex)
                                            lastByteFieldIndex = sc_bytes;
                                        break;
                                    case "cs-bytes":
                                        fieldIndex++;
                                        cs_bytes = fieldIndex;
                                        if (cs_bytes > lastByteFieldIndex)
                                            lastByteFieldIndex = cs_bytes;
                                        break;
                                    default:
                                        fieldIndex++;
                                        break;
                                }
                            }
                            // Data lines are summed only after a header that names both byte
                            // columns; lines before any such header are ignored.
                            fieldRead = ((sc_bytes >= 0) && (cs_bytes >= 0));
                        }

                        // Directive lines, including the #Fields line itself, are skipped, as are
                        // rows too short to reach the higher byte column; with lastByteFieldIndex
                        // 3, a row needs at least 4 fields.
                        if ((fieldRead && (!line.StartsWith("#", StringComparison.Ordinal)) && (record.Length > lastByteFieldIndex)))
                        {
                            // successful field read, read and accumulate the bandwidth.
                            long progressBandwidth;
                            // A non-numeric value such as "-" fails TryParse and adds nothing;
                            // each column is parsed on its own.
                            if (long.TryParse(record[cs_bytes], out progressBandwidth))
                                logFileBandwidth = logFileBandwidth + progressBandwidth;
                            if (long.TryParse(record[sc_bytes], out progressBandwidth))
                                logFileBandwidth = logFileBandwidth + progressBandwidth;
                        }
                    }
                    file.Close();
                }
            }
            finally
            {
                // The temporary copy is removed even when reading throws.
                if (usingTempFile)
                {
                    File.Delete(tempFile);
                }
            }

            return logFileBandwidth;
        }

        public void Dispose()
        {
            // Stops future runs and unsubscribes; a site check already in progress runs to
            // completion.
            cancellationTokenSource.Cancel();
            AppHostMonitor.OnAppHostChanged -= AppHostMonitor_OnAppHostChanged;
        }
    }
}
