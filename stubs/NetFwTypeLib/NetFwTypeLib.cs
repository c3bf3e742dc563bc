// Stand-in for NetFwTypeLib, the COM interop library of the Windows Firewall (a host service). It lets
// the firewall code compile; the COM objects it describes only activate on Windows.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        string ApplicationName { get; set; }
        string InterfaceTypes { get; set; }
        bool EdgeTraversal { get; set; }
        string RemoteAddresses { get; set; }
        string RemotePorts { get; set; }
        string LocalPorts { get; set; }
        string LocalAddresses { get; set; }
    }
}
