using System;
using System.Management.Automation;

namespace Common
{
    /// <summary>
    /// Used for creating remote PS command.
    /// </summary>
    public class RemotePowerShellInput
    {
        /// <summary>
        /// Gets or sets the script that will be run.
        /// </summary>
        /// <value>The script.</value>
        public String Script { get; set; }

        /// <summary>
        /// Gets or sets the arguments to pass to the script.
        /// </summary>
        /// <value>The arguments.</value>
        public PSObject[] Arguments { get; set; }
    }
}
