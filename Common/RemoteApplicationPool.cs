using System;

namespace Common
{
    /// <summary>
    /// Represents a remote application pool.
    /// </summary>
    public class RemoteApplicationPool
    {
        /// <summary>
        /// The name of the application pool.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// The process model identity type.
        /// </summary>
        public Microsoft.Web.Administration.ProcessModelIdentityType ProcessModelIdentityType { get; set; }

        /// <summary>
        /// The username to run the application pool as%.
        /// </summary>
        public String Username { get; set; }

        /// <summary>
        /// The password of the user to run as.
        /// </summary>
        public String Password { get; set; }
    }
}
