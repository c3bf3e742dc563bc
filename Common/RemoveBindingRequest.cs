using System;

namespace Common
{
    /// <summary>
    /// Used to remove a binding.
    /// </summary>
    public class RemoveBindingRequest
    {
        /// <summary>
        /// Gets or sets the information about the binding.
        /// </summary>
        /// <value>The binding information.</value>
        public String[] BindingInformation { get; set; }
    }
}
