using System;
using System.Runtime.Serialization;

namespace Common.Response
{
    /// <summary>
    /// Represents a diagnostic info object.
    /// </summary>
    [DataContract]
    public class DiagnosticInfo
    {
        /// <summary>
        /// The CPU usage for the web server.
        /// </summary>
        [DataMember]
        public float CpuUsage { get; set; }

        /// <summary>
        /// The Memory usage for the web server.
        /// </summary>
        [DataMember]
        public Int64 MemoryUsage { get; set; }
    }
}
