/*
 * Runs a daily health check of a backup agent service and repairs what it can. After Start, a
 * timer calls checkService, which makes sure the service exists and is running. If the service
 * cannot be started, or the agent's allowed-server folder holds too few files, it downloads and
 * extracts a fresh allowed-server set. It then makes sure two inbound firewall rules and a
 * persistent static route exist. The public static helpers can also be called on their own.
 * ReinstallCdp and DownloadAllowedServers take the same application-wide lock, so the two
 * downloads never overlap.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ControlPanelIntegrationCommon
{
  public class BackupWatcher : IDisposable
  {
    /// <summary>
    /// Null means the watcher is not started; Start sets it and Dispose clears it, so a disposed
    /// watcher can be started again.
    /// </summary>
    private System.Threading.Timer timer = null;

    public void Start()
    {
        if (this.timer != null) throw new InvalidOperationException("Unable to start BackupWatcher.  The BackupWatcher has already been started.");

        // The first check runs five minutes after Start and then every 24 hours, on a thread pool
        // thread; the state argument is unused.
        this.timer = new System.Threading.Timer(checkService,null,TimeSpan.FromMinutes(5),TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Each step logs its outcome instead of returning anything, and every exception ends up in the
    /// outer catch so the timer keeps running.
    /// </summary>
    private void checkService(object state)
    {
        string backupDirectory = "";

        try
        {
            // Creating the controller does not query the service; reading Status for a missing
            // service would throw, which is why the GetServices lookup comes first.
            System.ServiceProcess.ServiceController backupServiceProcess = new System.ServiceProcess.ServiceController("cdp");

            // Check the backup process exists
            if (!System.ServiceProcess.ServiceController.GetServices().Any(s => s.ServiceName == "cdp"))
            {
                Logging.Log.Error("Could not find backup service");
            }
            else
            {
                var currentState = backupServiceProcess.Status;

                // Any state other than Running, including pending or paused states, takes the
                // start path.
                if (currentState != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    Logging.Log.Error("Backup Service not started. Attempting to start...");

                    try
                    {
                        backupServiceProcess.Start();
                        // If the service has not reached Running within five minutes,
                        // WaitForStatus throws, so a slow start is handled in the catch just like
                        // a failed one.
                        backupServiceProcess.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(5));

                        Logging.Log.Info("Backup Service started successfully");
                    }
                    catch (Exception ex)
                    {
                        Logging.Log.Error(ex, "Error Starting Backup Service");

                        Logging.Log.Info("Checking registry for backup service exe key...");

                        // An empty result means the service's registry key was not found.
                        backupDirectory = GetBackupDirectory();

                        if (String.IsNullOrEmpty(backupDirectory))
                        {
                            Logging.Log.Error("Could not locate backup directory.");
                        }
                        else
                        {
                            // Backup service can't start because allowed servers were removed.
                            // Download the allowed servers again.
                            var allowedServers = Directory.CreateDirectory($"{backupDirectory}\\conf\\server.allow").GetFiles();

                            // CreateDirectory creates the folder if it is missing and returns it
                            // either way, so a missing folder gives zero files and also triggers
                            // the download; 40 or fewer files counts as broken.
                            if (allowedServers.Count() < 41)
                            {
                                Logging.Log.Info("Allowed servers count less than expected. Recreating allowed servers...");
                                // Allowed server configurations don't exists
                                DownloadAllowedServers(backupDirectory);
                            }
                        }
                    }
                }
                else
                {
                    Logging.Log.Info("Backup Service is started. Checking allowed servers...");
                    // The service is already running here, so the only repair is the same
                    // allowed-server refill used on the failure path.
                    backupDirectory = GetBackupDirectory();

                    // Verify allowed servers exist. Easy way to check if backup is broken.
                    var allowedServers = Directory.CreateDirectory($"{backupDirectory}\\conf\\server.allow").GetFiles();

                    if (allowedServers.Count() < 41)
                    {
                        Logging.Log.Info("Allowed servers count less than expected. Recreating allowed servers...");
                        // Allowed server configurations don't exists
                        DownloadAllowedServers(backupDirectory);
                    }

                }
            }

            // These checks run whatever the service state was, even when the service is missing,
            // but any exception thrown earlier skips straight to the outer catch and leaves them
            // out for this tick.
            Logging.Log.Info("Checking backup service firewall rule...");
            // Check Firewall rule exists
            CheckForFirewallRules();

            Logging.Log.Info("Checking for backup route...");
            CheckForRoute();

        }
        catch (Exception ex)
        {
            // Catching everything here matters because an unhandled exception in a timer callback
            // would end the whole process.
            Logging.Log.Error($"Error checking service status for backup service: {ex}");
        }
    }

    /// <summary>
    /// Derives the agent's install root from the service's registered command line, returning an
    /// empty string when the key is absent. For example, "X:\App\bin\cdp.exe" -c "X:\Data" is cut
    /// before " -c" and unquoted to X:\App\bin\cdp.exe, then loses the file name to give
    /// X:\App\bin, then loses bin to give X:\App.
    /// </summary>
    public static string GetBackupDirectory()
    {
      var backupDirectory = "";

      Logging.Log.Info("Checking registry for backup service exe key...");

      Microsoft.Win32.RegistryKey cdpServiceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\cdp");

      if (cdpServiceKey != null)
      {
        string imagePath = (string) cdpServiceKey.GetValue("ImagePath");

        // String is in the format of:  "D:\Program Files\Idera Server Backup\bin\cdp.exe" -c "D:\ProgramData\Idera Server Backup"
        // We need to remove "D:\ProgramData\Idera Server Backup" and -c from the string and remove the quotes as well.
        string cdpExePath = imagePath.Substring(0, imagePath.IndexOf(" -c")).Replace(@"""", "");

        // Remove the program file
        backupDirectory = cdpExePath.Substring(0, cdpExePath.LastIndexOf(@"\"));

        // Remove bin
        backupDirectory = backupDirectory.Substring(0, backupDirectory.LastIndexOf(@"\"));
      }

      return backupDirectory;
    }

    /// <summary>
    /// Adds the backup route only when the machine has an active Ethernet adapter with an IPv4
    /// address under the tested prefix, and only if the route table does not already list it.
    /// </summary>
    public static void CheckForRoute()
    {
      // Determine if backup adapter exists
      var adapterExists = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && n.OperationalStatus == OperationalStatus.Up)
                        .SelectMany(nic => nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.Address.ToString().StartsWith("10.12")))
                        .Select(x => x.Address.ToString()).ToArray().Count();

      // This is the count of matching IPv4 addresses; zero means no backup adapter, so the route
      // table is left alone.
      if (adapterExists > 0)
      {
        // Shell.Exec throws ShellException if route writes anything to stderr, and that exception
        // goes to the caller.
        var routeTable = Shell.Exec("route", "print").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        // The anchored pattern needs five columns of dotted addresses plus a numeric metric, so
        // header lines, IPv6 lines and rows whose gateway is "On-link" never match.
        var regex = new System.Text.RegularExpressions.Regex(@"^\s+(?'destination'\d+\.\d+\.\d+\.\d+)\s+(?'netmask'\d+\.\d+\.\d+\.\d+)\s+(?'gateway'\d+\.\d+\.\d+\.\d+)\s+(?'interface'\d+\.\d+\.\d+\.\d+)\s+(?'metric'\d+)$",
          System.Text.RegularExpressions.RegexOptions.Compiled);

        var routeExists = false;

        // Loop through route table to see if route exists
        foreach (var route in routeTable)
        {
          if (regex.IsMatch(route))
          {
            var matches = regex.Matches(route);

            for (int i = 0; i < matches.Count; i++)
            {
              // Destination, mask and gateway are compared as exact text; the interface and metric
              // columns are ignored, so a matching route on any interface counts.
              if (matches[i].Groups["destination"].Value == "10.100.21.0" 
                && matches[i].Groups["netmask"].Value == "255.255.255.0" 
                && matches[i].Groups["gateway"].Value == "10.12.20.1"
                )
              {
                routeExists = true;
              }
            }
          }
        }

        // If route not found, add it
        if (!routeExists)
        {
          Logging.Log.Warn("Route not found. Adding...");

          // The -p switch makes the route persistent across reboots; the values are the same ones
          // the loop above compares against.
          Shell.Exec("route", "add -p 10.100.21.0 mask 255.255.255.0 10.12.20.1");
        }
      }
      else
      {
        Logging.Log.Info("Backup adapter not found. Skipping route check...");
      }
    }

    /// <summary>
    /// Runs two independent checks against the Windows Firewall policy object, one matching rules
    /// by local port and one by rule name, and adds whichever rule is missing.
    /// </summary>
    public static void CheckForFirewallRules()
    {
      // Instantiate the Firewall Policy Object once
      NetFwTypeLib.INetFwPolicy2 fwPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

      bool foundClientOsRule = false;

      // Enumeration stops at the first rule whose LocalPorts is exactly the text "1167".
      foreach (NetFwTypeLib.INetFwRule fwRule in fwPolicy.Rules)
      {                
        // This is plain string equality, so a rule whose port list is "1167,1168" or a range that
        // includes 1167 does not count as a match.
        if (fwRule.LocalPorts == "1167")
        {
          foundClientOsRule = true;
          break;
        }
      }

      // If port doesnt exist, add a rule opening it
      if (!foundClientOsRule)
      {
        Logging.Log.Error("Backup Service Firewall Rule not found. Adding rule...");

        AddCdpClientFirewallRule(fwPolicy);
      }
      else
      {
        Logging.Log.Info("Backup service firewall rule exists...");
      }


      // The name check runs whatever the port check found, so both rules can be added in one pass.
      var cdpRuleName = "CDP (TCP-In)";
      var cdpRuleExists = false;

      foreach (NetFwTypeLib.INetFwRule fwRule in fwPolicy.Rules)
      {
        if (fwRule.Name == cdpRuleName)
        {
          cdpRuleExists = true;
          break;
        }
      }

      if (!cdpRuleExists)
      {
        Logging.Log.Error("CDP Firewall Rule not found. Adding rule...");

        AddCdpFirewallRule(fwPolicy, cdpRuleName);
      }
      else
      {
        Logging.Log.Info("CDP Firewall rule exists...");
      }
    }

    /// <summary>
    /// Adds an inbound TCP allow rule that is bound to the agent executable's fixed path and
    /// accepts traffic only from the two listed remote subnets.
    /// </summary>
    private static void AddCdpFirewallRule(NetFwTypeLib.INetFwPolicy2 fwPolicy, string cdpRuleName)
    {
      NetFwTypeLib.INetFwRule firewallRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
      firewallRule.Name = cdpRuleName;
      firewallRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
      firewallRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
      firewallRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
      firewallRule.Enabled = true;
      firewallRule.ApplicationName = @"C:\Program Files\Idera Server Backup\bin\cdp.exe";
      firewallRule.InterfaceTypes = "All";
      firewallRule.EdgeTraversal = false;
      firewallRule.RemoteAddresses = "10.12.21.0/24,10.100.21.0/24";
      fwPolicy.Rules.Add(firewallRule);
    }

    /// <summary>
    /// Adds an inbound TCP allow rule that opens local port 1167 to any remote address and port,
    /// with no program restriction; CheckForFirewallRules detects this rule by that port.
    /// </summary>
    private static void AddCdpClientFirewallRule( NetFwTypeLib.INetFwPolicy2 fwPolicy)
    {
      NetFwTypeLib.INetFwRule firewallRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
      // Server OS Firewall rule doesn't exist
      firewallRule.Name = "CDP Backups";
      firewallRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
      firewallRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
      firewallRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
      firewallRule.Enabled = true;
      firewallRule.InterfaceTypes = "All";
      firewallRule.EdgeTraversal = false;
      firewallRule.RemoteAddresses = "*";
      firewallRule.RemotePorts = "*";
      firewallRule.LocalPorts = "1167";
      firewallRule.LocalAddresses = "*";
      fwPolicy.Rules.Add(firewallRule);
    }

    /// <summary>
    /// Downloads the agent installer into a new temp file and runs two silent installs targeting
    /// the fixed install folder, logging each process's output. The URL and credentials are the
    /// same as those used by DownloadAllowedServers.
    /// </summary>
    public static void ReinstallCdp()
      {
      // This is the same lock DownloadAllowedServers takes, so a reinstall and an allowed-server
      // refill never run at the same time.
      lock (App.BackupReinstallLock)
      {
        Uri exeURL = new Uri("https://203.0.113.10/SoftwareInstalls/CDP/ServerBackup-Enterprise-Agent-win64-5.12.1.exe");

        // Make a temp file for the exe to download to
        string installer = Util.GetTempFile("exe");

        // Web Client object to download the file to that temp directory
        WebClient wc = new WebClient();
        string repoUser, repoPassword;

        // Both configuration values must be present; they are stored encrypted and are decrypted
        // only when the credential is built.
        if (App.Configuration.DynamicConfiguration.TryGetValue("repoUser", out repoUser) && App.Configuration.DynamicConfiguration.TryGetValue("repoPassword", out repoPassword))
        {
          Logging.Log.Info($"Downloading backup software...");

          wc.Credentials = new System.Net.NetworkCredential(Common.Encryption.Decrypt(repoUser), Common.Encryption.Decrypt(repoPassword));

          // Download to temp directory
          wc.DownloadFile(exeURL, installer);

          // uninstall
          Logging.Log.Info(Shell.Exec(installer, @"/S /D=C:\Program Files\Idera Server Backup"));

          //reinstall 
          Logging.Log.Info(Shell.Exec(@"C:\Program Files\Idera Server Backup\cdp-agent-win64-5.12.1.exe", @"/S /D=C:\Program Files\Idera Server Backup"));
        }
        else
        {
          // Missing credentials are only logged here and the method returns normally, whereas
          // DownloadAllowedServers throws in the same case.
          Logging.Log.Error("Unable to retrieve repo user credentials");
        }
      }
    }

    
    /// <summary>
    /// Downloads the allowed-server zip into a new temp file and extracts every entry into the
    /// agent's conf\server.allow folder under backupDirectory.
    /// </summary>
    public static void DownloadAllowedServers(string backupDirectory)
    {
      lock (App.BackupReinstallLock)
      {
        Uri zipURL = new Uri("https://203.0.113.10/SoftwareInstalls/CDP/cdp.zip");

        // Make a temp file for the zip to download to
        string allowedServersDownload = Util.GetTempFile("zip");

        // Web Client object to download the file to that temp directory
        WebClient wc = new WebClient();
        string repoUser, repoPassword;

        if (App.Configuration.DynamicConfiguration.TryGetValue("repoUser", out repoUser) && App.Configuration.DynamicConfiguration.TryGetValue("repoPassword", out repoPassword))
        {
          Logging.Log.Info($"Downloading allowed servers...");

          wc.Credentials = new System.Net.NetworkCredential(Common.Encryption.Decrypt(repoUser), Common.Encryption.Decrypt(repoPassword));
          wc.DownloadFile(zipURL, allowedServersDownload);
          

          using (var archive = System.IO.Compression.ZipFile.OpenRead(allowedServersDownload))
          {
            foreach (var entry in archive.Entries)
            {
              Logging.Log.Debug($"Extracting package file: {entry.FullName}...");
              // entry.Name drops any folder path inside the zip, so every file lands flat in
              // server.allow, and the true argument overwrites files that already exist.
              entry.ExtractToFile(Path.Combine($"{backupDirectory}\\conf\\server.allow", entry.Name), true);
              Logging.Log.Debug("Package file extracted successfully");
            }
          }
        }
        else
        {
          Logging.Log.Error("Unable to retrieve repo user credentials");

          // When this is called from checkService, the exception reaches its outer catch, which
          // also skips that tick's firewall and route checks.
          throw new Exception("Unable to retrieve repo user credentials");
        }
      }
    }

    /// <summary>
    /// Disposing the timer stops any further callbacks; setting the field to null lets Start be
    /// called again afterwards.
    /// </summary>
    public void Dispose()
    {
      this.timer?.Dispose();
      this.timer = null;
    }
  }
}
