/*
 * Runs maintenance at a stored time of day. Each minute a timer tick compares the current hour and
 * minute with CleanupTime from dynamic configuration. On a match it zips old IIS logs, deletes old
 * files in IIS log folders, and removes old temp files and empty temp directories. Each task runs
 * only when its own day-interval setting parses to a number above zero, and each has its own catch
 * so one failing task does not stop the next. When CleanupTime is missing or not an integer, a
 * random minute of the day is saved to the encrypted configuration for later ticks.
 */
using Ionic.Zip;
using Microsoft.Web.Administration;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public class CleanupManager : IDisposable
    {
        private Timer timer = null;

        public void Start()
        {
            if (timer != null)
                throw new InvalidOperationException("Unable to start CleanupManager. The CleanupManager has already been started.");

            // The first tick comes one minute after Start, then one every minute. One-minute
            // spacing is what lets the hour-and-minute match in doCleanup land on the chosen
            // minute.
            timer = new Timer(doCleanup, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        private void doCleanup(object state)
        {
            try
            {
                // Get cleanup time and perform cleanup tasks if it is time to do so
                if (App.Configuration.DynamicConfiguration.TryGetValue(Common.DynamicConfigurationValueNames.CleanupTime, out string cleanupTimeString) && int.TryParse(cleanupTimeString, out int minutesToTime))
                {
                    // CleanupTime counts minutes after midnight, so 135 becomes 2 h 15 min and the
                    // tasks run in the 02:15 minute. A value above 1439 wraps through
                    // TimeSpan.Hours: 1500 is 1 day 1 h 0 min, which matches 01:00.
                    var timeToCleanUp = TimeSpan.FromMinutes(minutesToTime);
                    if (DateTime.Now.Hour == timeToCleanUp.Hours && DateTime.Now.Minute == timeToCleanUp.Minutes)
                    {
                        Logging.Log.Info("Running cleanup tasks...");

                        // Perform all cleanup tasks
                        if (App.Configuration.DynamicConfiguration.TryGetValue(Common.DynamicConfigurationValueNames.ZipIisLogsDayInterval, out string zipIisLogsDayIntervalString) && int.TryParse(zipIisLogsDayIntervalString, out int dayInterval) && dayInterval > 0)
                        {
                            // Zipping runs before removal within one run. A .log file that both
                            // intervals have passed is therefore archived before the remove pass
                            // can delete it.
                            try { zipIisLogs(dayInterval); }
                            catch (Exception e)
                            { Logging.Log.Error(e, "Error zipping IIS logs"); }
                        }

                        if (App.Configuration.DynamicConfiguration.TryGetValue(Common.DynamicConfigurationValueNames.RemoveIisLogsDayInterval, out string removeIisLogsDayIntervalString) && int.TryParse(removeIisLogsDayIntervalString, out dayInterval) && dayInterval > 0)
                        {
                            try { removeIisLogs(dayInterval); }
                            catch (Exception e)
                            { Logging.Log.Error(e, "Error removing IIS logs"); }
                        }

                        // A file in use is logged as a warning, and a denied path at info level,
                        // rather than as errors. Either exception still ends this run's temp
                        // cleanup at the item that raised it.
                        if (App.Configuration.DynamicConfiguration.TryGetValue(Common.DynamicConfigurationValueNames.CleanupTempFilesDayInterval, out string cleanupTempFilesDayIntervalString) && int.TryParse(cleanupTempFilesDayIntervalString, out dayInterval) && dayInterval > 0)
                        {
                            try { cleanupTempFiles(dayInterval); }
                            catch (IOException e) when (e.Message.Contains("The process cannot access the file"))
                            { Logging.Log.Warn(e); }
                            catch (UnauthorizedAccessException e) when (e.Message.Contains("Access to the path"))
                            { Logging.Log.Info(e); }
                            catch (Exception e)
                            { Logging.Log.Error(e, "Error cleaning up temp files"); }
                        }
                    }
                }
                else
                {
                    // cleanup time does not exist, generate a new one, add it to dynamic configuration and write it to the configuration file
                    Logging.Log.Info("No CleanupTime found in dynamic config. Generating new CleanupTime...");
                    var random = new Random();
                    // The upper bound of Random.Next is exclusive, so the stored time falls
                    // between 1 and 1439 minutes, that is 00:01 to 23:59. Any earlier unparsable
                    // value under the same key is overwritten.
                    var randomTime = random.Next(1, 24 * 60);

                    Logging.Log.Info($"Adding CleanupTime with value `{randomTime}` to dynamic config...");
                    // The value is set in App.Configuration before it is written to the encrypted
                    // file, so the next tick reads the stored value.
                    App.Configuration.DynamicConfiguration[Common.DynamicConfigurationValueNames.CleanupTime] = randomTime.ToString();
                    ConfigurationManager.WriteEncrypted(App.Configuration);
                    Logging.Log.Info("Configuration file updated");
                    Logging.Log.Info("CleanupTime added to dynamic config");
                    Logging.Log.Info("Dynamic configuration update complete");
                }
            }
            catch (Exception e)
            { Logging.Log.Warn(e, "Error running cleanup tasks"); }
        }

        /// <summary>
        /// For each IIS site, this gathers the .log files in its W3SVC{Id} folder whose creation
        /// time is more than dayInterval days ago. It stores them in one zip, named from the site
        /// name plus the current ticks, inside that same folder, then deletes the originals. Errors
        /// are caught per site, so one failing site does not stop the rest.
        /// </summary>
        public void zipIisLogs(int dayInterval)
        {
            Logging.Log.Info("Beginning zip of IIS logs...");
            using (var iisManager = new ServerManager())
            {
                foreach (var site in iisManager.Sites)
                {
                    try
                    {
                        // The configured log directory may contain environment variables, so it is
                        // expanded before the per-site subfolder is appended; site id 2 gives
                        // ...\W3SVC2.
                        var iisLogFolder = Path.Combine(Environment.ExpandEnvironmentVariables(site.LogFile.Directory), $"W3SVC{site.Id}");
                        var iisLogFolderInfo = new DirectoryInfo(iisLogFolder);
                        if (iisLogFolderInfo.Exists)
                        {
                            // Zip log files
                            var leftoverLogFiles = from f in iisLogFolderInfo.GetFiles()
                                                   where DateTime.Now > f.CreationTime.AddDays(dayInterval) && f.FullName.EndsWith(".log")
                                                   select f;

                            // Age is measured from each file's creation time.
                            // No archive is written when there are no old logs.
                            using (var filesToZip = new ZipFile())
                            if (leftoverLogFiles.Count() > 0)
                            {
                                // The empty directory path puts every entry at the archive root
                                // instead of under its full disk path.
                                filesToZip.AddFiles(leftoverLogFiles.Select(f => f.FullName), "");
                                filesToZip.Save(Path.Combine(iisLogFolder, $"{site.Name}_{DateTime.Now.Ticks}.zip"));
                            }

                            // Delete zipped files
                            foreach (var f in leftoverLogFiles)
                            {
                                // Deletion comes after Save, so originals are removed only once
                                // the archive holding them is written. If Save throws, the site's
                                // catch skips these deletes.
                                File.Delete(f.FullName);
                            }
                        }
                    }
                    catch (Exception e)
                    { Logging.Log.Warn(e, "Error zipping IIS Logs"); }
                }
            }
            Logging.Log.Info("Completed zip of IIS logs");
        }

        /// <summary>
        /// Deletes every file in each site's W3SVC folder whose creation time is older than
        /// dayInterval days, not only .log files. Zip archives written by zipIisLogs are therefore
        /// removed too once they age past this interval.
        /// </summary>
        private void removeIisLogs(int dayInterval)
        {
            using (var iisManager = new ServerManager())
            {
                foreach (var site in iisManager.Sites)
                {
                    try
                    {
                        var iisLogFolder = Path.Combine(Environment.ExpandEnvironmentVariables(site.LogFile.Directory), $"W3SVC{site.Id}");
                        var iisLogFolderInfo = new DirectoryInfo(iisLogFolder);
                        if (iisLogFolderInfo.Exists)
                        {
                            // Remove log files
                            var leftoverLogFiles = from f in iisLogFolderInfo.GetFiles()
                                                   where DateTime.Now > f.CreationTime.AddDays(dayInterval)
                                                   select f;
                            // Delete files
                            foreach (var f in leftoverLogFiles)
                            {
                                File.Delete(f.FullName);
                            }
                        }
                    }
                    catch (Exception e)
                    { Logging.Log.Warn(e, "Error removing IIS Logs"); }
                }
            }
        }

        /// <summary>
        /// Works recursively under the current user's temp path. It first deletes empty directories
        /// whose last write is older than dayInterval days, then deletes old files. Because the
        /// directory pass comes first, a directory emptied by this run's file pass is left for a
        /// later run.
        /// </summary>
        private void cleanupTempFiles(int dayInterval)
        {
            Logging.Log.Info($"Cleaning up temp files from {Path.GetTempPath()}...");
            var tempLocation = Path.GetTempPath();
            var tempDirectory = new DirectoryInfo(tempLocation);
            var allDirectories = tempDirectory.GetDirectories("*", SearchOption.AllDirectories);
            foreach (var dir in allDirectories)
            {
                // Count() < 1 means no files and no subdirectories remain. Directory.Delete
                // without recursion would fail on a directory that still has content.
                if (DateTime.Now > dir.LastWriteTime.AddDays(dayInterval) && dir.GetFileSystemInfos().Count() < 1)
                {
                    Directory.Delete(dir.FullName);
                }
            }

            var oldFiles = tempDirectory.GetFiles("*", SearchOption.AllDirectories);
            foreach (var file in oldFiles)
            {
                if (DateTime.Now > file.LastWriteTime.AddDays(dayInterval))
                {
                    File.Delete(file.FullName);
                }
            }
            Logging.Log.Info("Completed clean up of temp files");
        }

        public void Dispose()
        {
            // Clearing the field lets Start be called again. A tick that is already running may
            // still finish after Dispose returns.
            timer?.Dispose(); timer = null;
        }
    }
}
