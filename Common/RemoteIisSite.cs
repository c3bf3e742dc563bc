using System;

namespace Common
{
    /// <summary>
    /// Represents a remote site.
    /// </summary>
    public class RemoteIisSite
    {
        /// <summary>
        /// Gets or sets the physical path.
        /// </summary>
        /// <value>The physical path.</value>
        public String PhysicalPath { get; set; }

        /// <summary>
        /// Gets or sets the binding protocol.
        /// </summary>
        /// <value>The binding protocol.</value>
        public String BindingProtocol { get; set; }

        /// <summary>
        /// Gets or sets the log directory.
        /// </summary>
        /// <value>The log directory.</value>
        public String LogDirectory { get; set; }

        /// <summary>
        /// Gets or sets the bindings.
        /// </summary>
        /// <value>The bindings.</value>
        public String[] Bindings { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public String Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the application pool.
        /// </summary>
        /// <value>The name of the application pool.</value>
        public String ApplicationPoolName { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; set; }
    }
}
