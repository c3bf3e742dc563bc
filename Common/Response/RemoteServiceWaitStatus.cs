using System.ServiceProcess;

namespace Common.Response
{
    /// <summary>
    /// Represents whether a service start or stop was successful.
    /// </summary>
    public class RemoteServiceWaitStatus
    {
        /// <summary>
        /// Was successful.
        /// </summary>
        public bool WasSuccessful { get; set; }

        /// <summary>
        /// Service Status
        /// </summary>
        public ServiceControllerStatus ServiceStatus { get; set; }
    }
}
