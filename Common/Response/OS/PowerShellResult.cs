using System;
using System.Linq;

namespace Common.Response.OS
{
    /// <summary>
    /// Used for getting the result from executing a powershell script.
    /// </summary>
    public class PowerShellResult
    {
        /// <summary>
        /// Gets or sets the exit code.
        /// </summary>
        /// <value>The exit code.</value>
        public Int32 ExitCode { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>The result.</value>
        public String Result { get; set; }

        /// <summary>
        /// Gets or sets the standard out.
        /// </summary>
        /// <value>The standard out.</value>
        public String StdOut { get; set; }

        /// <summary>
        /// Gets or sets the standard error.
        /// </summary>
        /// <value>The standard error.</value>
        public String StdErr { get; set; }
    }
}
