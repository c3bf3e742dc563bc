using System.Collections.ObjectModel;
using System.Management.Automation;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents a remote PS collection result.
    /// </summary>
    public class PowerShellCollectionResult
    {
        /// <summary>
        /// Gets or sets the collection.
        /// </summary>
        /// <value>The collection.</value>
        public Collection<PSObject> Collection { get; set; }
    }
}
