using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ControlPanelIntegrationCommon
{
    /// <summary>
    /// The checks run before the web server starts: the firewall rules that let the allowed
    /// clients reach the service. Windows only, through the Windows Firewall's COM objects.
    /// </summary>
    public static class ServiceInit
    {
        public static void Initialize(string serviceDisplayName, string[] allowedClientIPs, Dictionary<string, string> dynamicConfiguration)
        {
            Logging.Log.Info("Checking service firewall rules...");
            CheckFirewallRule(serviceDisplayName, allowedClientIPs);
            CheckControlPanelServicesFirewallRule(allowedClientIPs);
            Logging.Log.Info("Service firewall rules checked");
        }

        /// <summary>
        /// Keeps an inbound rule, named after the service, that opens the HTTPS port to the
        /// allowed IPs.
        /// </summary>
        public static void CheckFirewallRule(string serviceDisplayName, string[] allowedIPs)
        {
            checkRule(serviceDisplayName, allowedIPs, rule => rule.LocalPorts = App.Configuration.Https.Port.ToString());
        }

        /// <summary>
        /// Keeps an inbound rule for each control panel service program (integration and update
        /// tools) that lets the allowed IPs reach it.
        /// </summary>
        public static void CheckControlPanelServicesFirewallRule(string[] allowedIPs)
        {
            checkRule(ServiceManager.INTEGRATION_SERVICE_PROCESS_NAME, allowedIPs, rule => rule.ApplicationName = Path.Combine(ServiceManager.INTEGRATION_SERVICE_INSTALL_PATH, $"{ServiceManager.INTEGRATION_SERVICE_PROCESS_NAME}.exe"));
            checkRule(ServiceManager.UPDATE_SERVICE_PROCSESS_NAME, allowedIPs, rule => rule.ApplicationName = Path.Combine(ServiceManager.UPDATE_SERVICE_INSTALL_PATH, $"{ServiceManager.UPDATE_SERVICE_PROCSESS_NAME}.exe"));
        }

        /// <summary>
        /// Creates the named inbound TCP allow rule when it is missing, and replaces its remote
        /// addresses when they differ from the allowed IPs.
        /// </summary>
        private static void checkRule(string ruleName, string[] allowedIPs, Action<NetFwTypeLib.INetFwRule> setUp)
        {
            var remoteAddresses = String.Join(",", allowedIPs);
            var fwPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            var existingRule = fwPolicy.Rules.Cast<NetFwTypeLib.INetFwRule>().FirstOrDefault(r => r.Name == ruleName);

            if (existingRule == null)
            {
                Logging.Log.Warn($"Firewall rule [{ruleName}] not found. Adding rule...");
                var firewallRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Name = ruleName;
                firewallRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                firewallRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.RemoteAddresses = remoteAddresses;
                setUp(firewallRule);
                fwPolicy.Rules.Add(firewallRule);
            }
            else if (existingRule.RemoteAddresses != remoteAddresses)
            {
                Logging.Log.Info($"Firewall rule [{ruleName}] remote addresses differ. Updating...");
                existingRule.RemoteAddresses = remoteAddresses;
            }
        }
    }
}
