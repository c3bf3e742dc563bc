using System;

namespace Common
{
    /// <summary>
    /// Used to specify an object of value when writing to the registry.
    /// </summary>
    public class RemoteRegistryValue
    {
        /// <summary>
        /// Gets or sets the value to write to the registry.
        /// </summary>
        /// <value>The registry value.</value>
        public Object RegistryValue { get; set; }
    }
}
