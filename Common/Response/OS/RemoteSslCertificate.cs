using Common.Response;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Common.Response.OS
{
    /// <summary>
    /// Represents an SSL certificate on a remote server.
    /// </summary>
    public class RemoteSslCertificate
    {
        /// <summary>
        /// Gets or sets the raw cer file data.
        /// </summary>
        /// <value>The raw data.</value>
        public byte[] RawData { get; set; }

        /// <summary>
        /// Gets or sets the key storage flags.
        /// </summary>
        /// <value>The key storage flags.</value>
        public X509KeyStorageFlags KeyStorageFlags { get; set; }

        /// <summary>
        /// Gets or sets the password for the Pfx certificate.
        /// </summary>
        /// <value>The password.</value>
        public String Password { get; set; }

        /// <summary>
        /// Gets or sets the store where the pfx certificate was saved.
        /// </summary>
        /// <value>The store.</value>
        public String Store { get; set; }

        /// <summary>
        /// Gets or sets the store location.
        /// </summary>
        /// <value>The store location.</value>
        public StoreLocation StoreLocation { get; set; }

        /// <summary>
        /// Gets or sets the friendly name of the certificate.
        /// </summary>
        /// <value>The name of the friendly.</value>
        public String FriendlyName { get; set; }

        /// <summary>
        /// Gets or sets the thumbprint of the certificate.
        /// </summary>
        /// <value>The thumbprint.</value>
        public String Thumbprint { get; set; }

        /// <summary>
        /// Gets or sets the name of the subject.
        /// </summary>
        /// <value>The name of the subject.</value>
        public String SubjectName { get; set; }

        /// <summary>
        /// Gets or sets the subject.
        /// </summary>
        /// <value>The subject.</value>
        public String Subject { get; set; }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>The serial number.</value>
        public String SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the not before date and time in universal time.
        /// </summary>
        /// <value>The not before.</value>
        public DateTime NotBefore { get; set; }

        /// <summary>
        /// Gets or sets the not after date and time in universal time.
        /// </summary>
        /// <value>The not after.</value>
        public DateTime NotAfter { get; set; }

        /// <summary>
        /// Gets or sets the name of the issuer.
        /// </summary>
        /// <value>The name of the issuer.</value>
        public String IssuerName { get; set; }

        /// <summary>
        /// Gets or sets the issuer.
        /// </summary>
        /// <value>The issuer.</value>
        public String Issuer { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public Int32 Version { get; set; }

        /// <summary>
        /// Gets or sets the certificate path.
        /// </summary>
        /// <value>The certificate path.</value>
        public String CertificatePath { get; set; }

        /// <summary>
        /// Gets or sets the key file.
        /// </summary>
        /// <value>The key file.</value>
        public String KeyFile { get; set; }

        /// <summary>
        /// Gets or sets the pfx file.
        /// </summary>
        /// <value>The pfx file.</value>
        public String PfxFile { get; set; }

        /// <summary>
        /// Gets or sets the certificate file.
        /// </summary>
        /// <value>The certificate file.</value>
        public String CertificateFile { get; set; }
    }
}
