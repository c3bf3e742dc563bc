using System;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents an installed SSL certificate on the server.
    /// </summary>
    public class RemoteInstalledCertificate
    {
        /// <summary>
        /// Gets or sets the expiration date.
        /// </summary>
        /// <value>The expiration date.</value>
        public String ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets the thumbprint.
        /// </summary>
        /// <value>The thumbprint.</value>
        public String Thumbprint { get; set; }

        /// <summary>
        /// Gets or sets the certificate hex string.
        /// </summary>
        /// <value>The certificate hex string.</value>
        public String CertificateHexString { get; set; }

    }
}
