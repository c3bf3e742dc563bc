namespace Common.Response.OS
{
    /// <summary>
    /// Represents the new and old firewall rule.
    /// </summary>
    public class RemoteFirewallRuleUpdate
    {
        /// <summary>
        /// Gets or sets the original firewall rule that has existed.
        /// </summary>
        /// <value>The original firewall rule.</value>
        public RemoteFirewallRule OriginalFirewallRule { get; set; }

        /// <summary>
        /// Gets or sets the new firewall rule to change to.
        /// </summary>
        /// <value>The new firewall rule.</value>
        public RemoteFirewallRule NewFirewallRule { get; set; }
    }
}
