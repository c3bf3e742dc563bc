using System;

namespace Common
{
    /// <summary>
    /// Represents a remote windows update.
    /// </summary>
    public class RemoteWindowsUpdate
    {
        /// <summary>
        /// Gets or sets the update id.
        /// </summary>
        /// <value>The update id.</value>
        public Guid UpdateId { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public String Title { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is installed.
        /// </summary>
        /// <value><c>true</c> if this instance is installed; otherwise, <c>false</c>.</value>
        public Boolean IsInstalled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is important.
        /// </summary>
        /// <value><c>true</c> if this instance is important; otherwise, <c>false</c>.</value>
        public Boolean IsImportant { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is recommended.
        /// </summary>
        /// <value><c>true</c> if this instance is recommended; otherwise, <c>false</c>.</value>
        public Boolean IsRecommended { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is optional.
        /// </summary>
        /// <value><c>true</c> if this instance is optional; otherwise, <c>false</c>.</value>
        public Boolean IsOptional { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public String Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether reboot is required.
        /// </summary>
        /// <value><c>true</c> if reboot required; otherwise, <c>false</c>.</value>
        public Boolean RebootRequired { get; set; }
    }
}
