/*
 * Thrown by App's constructor when neither configuration file exists; the message names the
 * expected encrypted path, and the protected constructor supports deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon
{
	[Serializable]
	public class MissingConfigurationFileException : Exception
	{
		public MissingConfigurationFileException(String filename) 
            : base(String.Format("Configuration file does not exist: {0}", filename))
		{
		}

		protected MissingConfigurationFileException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
