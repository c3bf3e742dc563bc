using System;

namespace Common
{
    /// <summary>
    /// Certificate stored on an FTP site.
    /// </summary>
    public class FtpCertificate
    {
        /// <summary>
        /// The certificate thumbprint.
        /// </summary>
        public String CertificateThumbprint { get; set; }
    }
}
