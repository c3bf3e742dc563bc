/*
 * Watches the IIS applicationHost.config file and, after it changes, raises OnAppHostChanged with
 * a fresh ServerManager, merging bursts of file events into one notification. The static
 * constructor starts watching the first time the class is used, so subscribing to the event is
 * enough to begin receiving changes.
 */
using Microsoft.Web.Administration;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ControlPanelIntegrationCommon
{
    public static class AppHostMonitor
    {
        private static FileSystemWatcher fileSystemWatcher;
        private static SemaphoreSlim sem;

        static AppHostMonitor()
        {
            // Sysnative reaches the 64-bit system folder from a 32-bit process; only size and
            // last-write changes to this one file raise events.
            fileSystemWatcher = new FileSystemWatcher(@"C:\Windows\Sysnative\inetsrv\config", "applicationHost.config");
            sem = new SemaphoreSlim(1, 1);
            fileSystemWatcher.Changed += onChange;
            fileSystemWatcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        public static event EventHandler<ServerManager> OnAppHostChanged;

        private static void onChange(Object sender, FileSystemEventArgs e)
        {
            // This code will prevent multiple changed events from being handled at the same time, or within 5 seconds of handling the previous event
            lock (sem)
                if (sem.Wait(0))
                    Task.Delay(5000).ContinueWith(task =>
                    {
                        sem.Release();

                        using (var serverManager = new Microsoft.Web.Administration.ServerManager())
                        {
                            // The handler runs on a thread-pool continuation, and the
                            // ServerManager is disposed as soon as it returns, so subscribers must
                            // not keep it; the sender is always null.
                            OnAppHostChanged?.Invoke(null, serverManager);
                            serverManager.CleanupServerManager();
                        }
                    });
        }
    }
}
