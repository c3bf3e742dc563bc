using System;

namespace Common
{
    /// <summary>
    /// Represents a remote group policy.
    /// </summary>
    public class RemoteGroupPolicy
    {
        /// <summary>
        /// Gets or sets the registry key.
        /// </summary>
        /// <value>The registry key.</value>
        public String RegistryKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the value.
        /// </summary>
        /// <value>The name of the value.</value>
        public String ValueName { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public String Value { get; set; }
    }
}
