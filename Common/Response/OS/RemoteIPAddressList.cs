using System;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents the IpAddresses information.
    /// </summary>
    public class RemoteIPAddressList
    {
        /// <summary>
        /// Gets or sets the IP addresses.
        /// </summary>
        /// <value>The IP addresses.</value>
        public String[] IPAddresses { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the network connection.
        /// </summary>
        /// <value>The name of the network connection.</value>
        public String Name { get; set; }

        /// <summary>
        /// Gets or sets the subnet mask.
        /// </summary>
        /// <value>The subnet mask.</value>
        public String SubnetMask { get; set; }
    }
}
