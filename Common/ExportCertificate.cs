using System;
using System.Security.Cryptography.X509Certificates;

namespace Common
{
    /// <summary>
    /// Describes the parameters for exporting a certificate.
    /// </summary>
    public class ExportCertificate
    {
        /// <summary>
        /// Gets or sets the store location of the certificate to be exported.
        /// </summary>
        /// <value>The store location where the certificate is stored.</value>
        public StoreLocation StoreLocation { get; set; }
        /// <summary>
        /// Gets or sets the thumbprint.
        /// </summary>
        /// <value>The thumbprint.</value>
        public String Thumbprint { get; set; }
        /// <summary>
        /// Gets or sets the export path.
        /// </summary>
        /// <value>The export path.</value>
        public String ExportPath { get; set; }
    }
}
