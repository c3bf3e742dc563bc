/*
 * An exception that carries an integer error code with its message. The code survives binary
 * serialization: GetObjectData writes it under the key "ErrorCode" and the protected constructor
 * reads it back.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ControlPanelIntegrationCommon
{
    [Serializable]
    public class AppException : Exception
    {
        // Declare custom property
        public int ErrorCode { get; private set; }

        public AppException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public AppException(int errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }

        /// <summary>
        /// Reads the value GetObjectData stored under the same key; a payload without that entry
        /// makes GetInt32 throw.
        /// </summary>
        protected AppException(SerializationInfo info, StreamingContext context) : base(info, context) { ErrorCode = info.GetInt32("ErrorCode"); }

        // Serialization code
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The key must match the one read in the serialization constructor, or deserialization
            // fails.
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
