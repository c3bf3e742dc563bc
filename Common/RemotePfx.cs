using System;

namespace Common
{
    /// <summary>
    /// Represents an SSL Pfx file for installing Ssl.
    /// </summary>
    public class RemotePfx
    {
        /// <summary>
        /// Gets or sets the certificate file path.
        /// </summary>
        /// <value>The certificate file path.</value>
        public String CertificateFile { get; set; }

        /// <summary>
        /// Gets or sets the contents of the certificate.
        /// </summary>
        /// <value>The certificate contents.</value>
        public byte[] CertificateContents { get; set; }

        /// <summary>
        /// Gets or sets the pfx contents.
        /// </summary>
        /// <value>The pfx contents.</value>
        public byte[] PfxContents { get; set; }

        /// <summary>
        /// Gets or sets the pfx file path.
        /// </summary>
        /// <value>The pfx file path.</value>
        public String PfxFile { get; set; }

        /// <summary>
        /// Gets or sets the key file path.
        /// </summary>
        /// <value>The key file path.</value>
        public String KeyFile { get; set; }

        /// <summary>
        /// Gets or sets the encrypted password.
        /// </summary>
        /// <value>The encrypted password.</value>
        public String EncryptedPassword { get; set; }
    }
}
