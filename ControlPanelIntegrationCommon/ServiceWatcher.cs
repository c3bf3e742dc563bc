/*
 * Polls one Windows service by name every 15 minutes, logs changes in its status and tries to
 * start it when it is found stopped. The status seen on each check is kept in previousStatus, and
 * the next check compares against it to choose between an Error log for a loss or recovery and a
 * Warn log for a repeat or other change. Checks run under App.ServiceLock.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace ControlPanelIntegrationCommon
{
  public class ServiceWatcher : IDisposable
  {
    private class CheckServiceState
    {
      public CheckServiceState(string serviceName)
      {
        this.ServiceName = serviceName;
        PreviousStatus = null;
      }

      public string ServiceName { get; private set; }
      public ServiceControllerStatus? PreviousStatus {get;set;}
    }

    private string serviceName;
    private System.Threading.Timer timer = null;
    /// <summary>
    /// This stays null until the first check, so a service that is down at first sight is reported
    /// once as an Error with no previous state.
    /// </summary>
    private ServiceControllerStatus? previousStatus = null;

    public ServiceWatcher(string serviceName)
    {
      this.serviceName = serviceName;
    }

    public void Start()
    {
      if (this.timer != null) throw new InvalidOperationException("Unable to start ServiceWatcher.  The ServiceWatcher has already been started.");

      // The first check runs five minutes after Start and then every 15 minutes.
      this.timer = new System.Threading.Timer(checkService, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15));
    }
    private void checkService(object state)
    {
      // The shared lock serializes checks with any other code that holds App.ServiceLock, and it
      // also stops a slow check from overlapping the next timer tick.
      lock (App.ServiceLock)
      {
        try
        {
          var serviceController = new ServiceController(serviceName);
          var currentStatus = serviceController.Status;

          using (serviceController)
          {

            if (currentStatus == ServiceControllerStatus.Running)
            {
              if (previousStatus != null && previousStatus.Value != ServiceControllerStatus.Running)
              {
                Logging.Log.Error($"Service '{serviceName}' has recovered and is now in the running state.  Previous Status: {(previousStatus.HasValue ? previousStatus.Value.ToString() : "Unknown")}");
              }
            }
            else
            {
              if (previousStatus == null)
              {
                Logging.Log.Error($"Service '{serviceName}' is not in the running state.  Current Status: {currentStatus}");
              }
              else
              {
                // For example, Stopped followed by Stopped logs a Warn on every tick, while
                // Running followed by Stopped logs an Error once.
                if (previousStatus.Value == currentStatus)
                {
                  Logging.Log.Warn($"Service '{serviceName}' is not in the running state.  Current Status: {currentStatus}");
                }
                else if (previousStatus.Value == ServiceControllerStatus.Running)
                {
                  Logging.Log.Error($"Service '{serviceName}' is no longer in the running state.  Current Status: {currentStatus}");
                }
                else
                {
                  Logging.Log.Warn($"Service '{serviceName}' changed state from {previousStatus.Value} to {currentStatus}.");
                }
              }
            }
            
            // This is recorded before the start attempt, so after a successful start the next tick
            // sees Stopped followed by Running and logs the recovery.
            previousStatus = currentStatus;

            // Only Stopped triggers a start; paused or pending states are only logged, and Start
            // is not waited on.
            if (currentStatus == ServiceControllerStatus.Stopped)
            {

              Logging.Log.Error($"Service [{serviceController.ServiceName}] is stopped. Attempting to start...");


              try
              {
                serviceController.Start();
              }
              catch (Exception ex)
              {
                Logging.Log.Error(ex, $"Failed to start service [{serviceController.ServiceName}]");
              }
            }
          }
        }
        catch (Exception ex)
        {
          Logging.Log.Error($"Error checking service status for service '{serviceName}': {ex}");
        }
      }
    }

    public void Dispose()
    {
      this.timer?.Dispose();
      this.timer = null;
    }
  }
}
