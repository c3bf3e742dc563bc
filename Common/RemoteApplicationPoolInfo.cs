using System;

namespace Common
{
    /// <summary>
    /// Represents a remote application pool.
    /// </summary>
    public class RemoteApplicationPoolInfo
    {
        /// <summary>
        /// Name of the Application Pool.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// AutoStart
        /// </summary>
        public Boolean AutoStart { get; set; }

        /// <summary>
        /// Enable32BitAppOnWin64
        /// </summary>
        public Boolean Enable32BitAppOnWin64 { get; set; }

        /// <summary>
        /// Managed Pipeline Mode. (Integrated or Classic)
        /// </summary>
        public Microsoft.Web.Administration.ManagedPipelineMode ManagedPipelineMode { get; set; }

        /// <summary>
        /// The managed runtime version (Blank, 4.0).
        /// </summary>
        public String ManagedRuntimeVersion { get; set; }

        /// <summary>
        /// The identity type to run the application pool as.
        /// </summary>
        public Microsoft.Web.Administration.ProcessModelIdentityType IdentityType { get; set; }

        /// <summary>
        /// Username to run the application pool as.
        /// </summary>
        public String Username { get; set; }

        /// <summary>
        /// Application Pool state (Started, Stopped).
        /// </summary>
        public Microsoft.Web.Administration.ObjectState State { get; set; }
    }
}
