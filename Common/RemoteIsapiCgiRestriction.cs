using System;

namespace Common
{
    /// <summary>
    /// Represents the ISAPI and CGI Restrictions Item.
    /// </summary>
    public class RemoteIsapiCgiRestriction
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public String Path { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Common.RemoteIsapiCgiRestriction"/> is allowed.
        /// </summary>
        /// <value><c>true</c> if allowed; otherwise, <c>false</c>.</value>
        public Boolean Allowed { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public String Description { get; set; }

        /// <summary>
        /// Gets or sets the group id.
        /// </summary>
        /// <value>The group id.</value>
        public String GroupId { get; set; }
    }
}
