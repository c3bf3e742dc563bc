// Stand-in for Pluralsight.Crypto (a self-signed certificate helper not served by NuGet here). It hands
// the work on to the framework's CertificateRequest and holds only the members App calls.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pluralsight.Crypto
{
    public class SelfSignedCertProperties
    {
        public bool IsPrivateKeyExportable { get; set; }
        public int KeyBitLength { get; set; }
        public X500DistinguishedName Name { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
    }

    public class CryptContext : IDisposable
    {
        public void Open()
        {
        }

        public X509Certificate2 CreateSelfSignedCertificate(SelfSignedCertProperties properties)
        {
            using (var key = RSA.Create(properties.KeyBitLength))
            {
                var request = new CertificateRequest(properties.Name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(properties.ValidFrom, properties.ValidTo))
                {
                    var flags = properties.IsPrivateKeyExportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
                    return new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string)null, flags);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
