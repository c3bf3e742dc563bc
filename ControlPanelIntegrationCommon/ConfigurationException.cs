/*
 * An AppException for configuration problems whose error codes are offset by 1000. For example, a
 * ConfigurationException built with code 5 reports ErrorCode 1005.
 */
using System;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon
{
    [Serializable]
    public class ConfigurationException : AppException
    {
        public ConfigurationException(int errorCode, string message) : base(errorCode + 1000, message) { }
        public ConfigurationException(int errorCode, string message, Exception innerException) : base(errorCode + 1000, message, innerException) { }
        /// <summary>
        /// The stored ErrorCode already includes the offset, so it is restored as is and not
        /// shifted again.
        /// </summary>
        protected ConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
