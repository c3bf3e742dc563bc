/*
 * Keeps the configured list of allowed client IPs in step with the addresses that a fixed DNS name
 * resolves to. It checks once at Start and then every ten minutes on a timer thread. Newly
 * resolved addresses are appended to App.Configuration, and the configuration is written back
 * encrypted. Both ServiceInit firewall checks then get the full list. The code here only adds to
 * the list and never removes from it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public class AuthenticatedIpWatcher : IDisposable
    {
        private string serviceDisplayName;
        private Timer timer = null;

        public AuthenticatedIpWatcher(string serviceDisplayName)
        {
            this.serviceDisplayName = serviceDisplayName;
        }

        public void Start()
        {
            // Start works once per instance until Dispose clears the timer.
            if (timer != null)
                throw new InvalidOperationException($"Unable to start {nameof(AuthenticatedIpWatcher)}.  The {nameof(AuthenticatedIpWatcher)} has already been started.");

            timer = new Timer(updateAuthenticatedIps, null, TimeSpan.Zero, TimeSpan.FromMinutes(10));
        }

        private void updateAuthenticatedIps(object state)
        {
            try
            {
                // The lock keeps out any other code using App.AuthenticatedIpLock while the shared
                // list is read, extended and written. It also keeps overlapping timer ticks from
                // running the check together.
                lock (App.AuthenticatedIpLock)
                {
                    Logging.Log.Info("Running authenticated IP check...");
                    var hostIps = Dns.GetHostAddresses("allowed-sources.provider.example").Select(a => a.ToString());
                    var authenticatedIps = App.Configuration.Authentication.AllowedClientIPs;
                    var hasChanged = false;
                    foreach (var ip in hostIps)
                    {
                        if (!authenticatedIps.Contains(ip))
                        {
                            App.Configuration.Authentication.AllowedClientIPs.Add(ip);
                            hasChanged = true;
                        }
                    }

                    // The config write and firewall updates run only when at least one new address
                    // was added, so an unchanged DNS answer costs only the lookup.
                    if (hasChanged)
                    {
                        Logging.Log.Info("Authenticated IPs have changed. Updating in config...");
                        ConfigurationManager.WriteEncrypted(App.Configuration);

                        ServiceInit.CheckFirewallRule(serviceDisplayName, App.Configuration.Authentication.AllowedClientIPs.ToArray());
                        ServiceInit.CheckControlPanelServicesFirewallRule(App.Configuration.Authentication.AllowedClientIPs.ToArray());
                    }
                    Logging.Log.Info("Authenticated IP check completed...");
                }
            }
            catch (Exception e)
            { Logging.Log.Error($"Error getting authenticated IP addresses: {e}"); }
        }

        public void Dispose()
        {
            // Clearing the field lets Start be called again. A tick that is already running may
            // still finish after Dispose returns.
            timer?.Dispose(); timer = null;
        }
    }
}
