/*
 * Tests Common's helper types: encryption, RemoteFileInfo, the error types, the JSON configuration
 * file and the string extensions. The error types are checked after a BinaryFormatter round trip,
 * so only what their serialization keeps is asserted. The configuration test writes the file it
 * reads and deletes it again.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Response;
using ControlPanelIntegrationCommon.Webserver;
using Xunit;

namespace ControlPanelIntegrationCommon.Tests
{
    /// <summary>
    /// Encryption, file information, errors, the plain configuration file and the string helpers.
    /// </summary>
    public class CommonTypeTests
    {
        /// <summary>
        /// Serializes into memory and reads the value back; the stream is rewound to 0 first, or
        /// Deserialize would start reading at its end.
        /// </summary>
        private static T roundTrip<T>(T value)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public async Task EncryptionRoundTripsAndSaltsEachEncryption()
        {
            const string plainText = "repository password";
            // Both encryptions run on the thread pool at the same time and must still give
            // different ciphertexts for the same text, while the first must decrypt back to the
            // plain text.
            var encrypted = await Task.WhenAll(Task.Run(() => Encryption.Encrypt(plainText)), Task.Run(() => Encryption.Encrypt(plainText)));

            Assert.NotEqual(encrypted[0], encrypted[1]);
            Assert.Equal(plainText, Encryption.Decrypt(encrypted[0]));
        }

        [Fact]
        public void RemoteFileInfoDescribesAnExistingFileAndFlagsAMissingOne()
        {
            var path = typeof(Encryption).Assembly.Location;
            var info = new RemoteFileInfo(new FileInfo(path));
            // The four values are compared as one array, so a failure shows all of them; the
            // Common assembly's own file serves as a file known to exist.
            Assert.Equal(new object[] { true, "Common.dll", new FileInfo(path).Length, "1.0.0.0" }, new object[] { info.Exists, info.Name, info.FileLength, info.FileVersion });

            // A path that does not exist gives Exists false and a null Name, not an exception.
            var missing = new RemoteFileInfo(new FileInfo(path + ".missing"));
            Assert.False(missing.Exists);
            Assert.Null(missing.Name);
        }

        [Fact]
        public void ErrorsCarryAppExceptionCodesThroughSerialization()
        {
            // The code 5 comes back as 1005 after the round trip, and Error copies it; any other
            // exception type gets int.MaxValue.
            var configurationError = roundTrip(new ConfigurationException(5, "Missing port"));
            Assert.Equal(1005, configurationError.ErrorCode);
            Assert.Equal(1005, new Error(configurationError).ErrorCode);
            Assert.Equal(int.MaxValue, new Error(new InvalidOperationException("other")).ErrorCode);

            var shellError = roundTrip(new ShellException("netsh.exe", "http show sslcert", "out", "err"));
            Assert.Equal(new[] { "netsh.exe", "http show sslcert", "out", "err" },
                new[] { shellError.Executable, shellError.Args, shellError.StandardOutput, shellError.StandardError });
        }

        [Fact]
        public void ReadJsonReadsThePlainConfigurationFile()
        {
            var path = ConfigurationManager.GetJsonConfigurationPath();
            // The file is written where ReadJson looks and deleted in finally, so it does not
            // remain for other tests.
            ServiceManager.WriteConfigurationFile(path, "{\"Https\":{\"Port\":2086},\"Authentication\":{\"AllowedClientIPs\":[\"192.0.2.1\"]}}");
            try
            {
                var configuration = ConfigurationManager.ReadJson();
                Assert.Equal(2086, configuration.Https.Port);
                Assert.Equal(new[] { "192.0.2.1" }, configuration.Authentication.AllowedClientIPs);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void StringExtensionsConvertHexBase64AndUrlEncoding()
        {
            // Parsing accepts either case and output is upper-case; an odd-length string such as
            // "ABC" must throw exactly Exception, since Assert.Throws does not accept subclasses.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, "0aFF10".HexStringToByteArray());
            Assert.Equal("0AFF10", new byte[] { 0x0A, 0xFF, 0x10 }.ByteArrayToHexString());
            Assert.Throws<Exception>(() => "ABC".HexStringToByteArray());

            // Base64 uses UTF-8 unless an encoding is passed; "é" makes the UTF-8 and UTF-16 bytes
            // differ, so the encoding argument is shown to take effect.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("héllo")), "héllo".ToBase64EncodedString());
            Assert.Equal(Convert.ToBase64String(Encoding.Unicode.GetBytes("héllo")), "héllo".ToBase64EncodedString(Encoding.Unicode));
            // The expected "a b" means the text is decoded twice: "a%2520b" becomes "a%20b", then
            // "a b".
            Assert.Equal("a b", "a%2520b".ToUrlDecodedString());
        }
    }
}
