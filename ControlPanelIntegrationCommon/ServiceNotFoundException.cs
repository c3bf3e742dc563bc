/*
 * An exception with message and inner-exception constructors only: no error code and no
 * serialization constructor.
 */
using System;

namespace ControlPanelIntegrationCommon
{
    [Serializable]
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException(string message)
            : base(message) { }
        public ServiceNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
