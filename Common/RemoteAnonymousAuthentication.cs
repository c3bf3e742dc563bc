using System;

namespace Common
{
    /// <summary>
    /// Represents the IIS anonymous authentication settings.
    /// </summary>
    public class RemoteAnonymousAuthentication
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public String UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public String Password { get; set; }

        /// <summary>
        /// Gets or sets the location path.
        /// </summary>
        /// <value>The location path.</value>
        public String LocationPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Common.RemoteAnonymousAuthentication"/> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public Boolean Enabled { get; set; }
    }
}
