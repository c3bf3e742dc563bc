namespace Common.Response.OS
{
    /// <summary>
    /// Represents a firewall rule. Nothing reads its members, so it carries none.
    /// </summary>
    public class RemoteFirewallRule
    {
    }
}
