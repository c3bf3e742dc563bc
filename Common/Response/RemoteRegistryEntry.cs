using Microsoft.Win32;
using System;

namespace Common.Response
{
    /// <summary>
    /// Represents a registry entry.
    /// </summary>
    public class RemoteRegistryEntry
    {
        /// <summary>
        /// Gets or sets the value in the registry.
        /// </summary>
        /// <value>The value.</value>
        public Object Value { get; set; }
        /// <summary>
        /// Gets or sets the name of the key.
        /// </summary>
        /// <value>The name of the key.</value>
        public String KeyName { get; set; }

        /// <summary>
        /// Gets or sets the type of the registry value.
        /// </summary>
        /// <value>The type of the registry value.</value>
        public RegistryValueKind RegistryValueKind { get; set; }
    }
}
