/*
 * Encrypts text with AES-256 in CBC mode under a key derived from a fixed passphrase, and reverses
 * that. Encrypt draws a fresh random IV and salt from the shared generator and derives the key
 * with a year-dependent iteration count. It then packs the version byte, count multiplier, IV,
 * salt and ciphertext into one Base64 string. Decrypt splits that string at the same fixed offsets
 * and rebuilds the key from the stored salt and multiplier. Both methods must therefore keep the
 * same passphrase, hash name, key size and layout.
 */
using System;
using System.Linq;
using System.Text;

namespace Common
{
    /// <summary>
    /// Used for AES Encryption and Decryption.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Shared by every Encrypt call for the 16-byte IV and 32-byte salt, so each call yields
        /// different output even for the same text.
        /// </summary>
        static System.Security.Cryptography.RNGCryptoServiceProvider rngCsp = new System.Security.Cryptography.RNGCryptoServiceProvider();
        /// <summary>
        /// Written as the first byte of each payload.
        /// </summary>
        static byte version = 1;

        /// <summary>
        /// Registers the hash class under the name passed to PasswordDeriveBytes so that name can
        /// be resolved; the static constructor runs before either method is first used.
        /// </summary>
        static Encryption()
        {
            System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(System.Security.Cryptography.SHA256CryptoServiceProvider), "SHA256CryptoServiceProvider");
        }

        /// <summary>
        /// Output bytes are [0] version, [1] multiplier, [2..17] IV, [18..49] salt, then
        /// ciphertext. A 5-byte UTF-8 input pads to one 16-byte block, giving 66 bytes and 88
        /// Base64 characters.
        /// </summary>
        public static String Encrypt(String plainText)
        {
            String passPhrase = "REPLACE_WITH_PASSPHRASE";
            String hashAlgorithm = "SHA256CryptoServiceProvider";
            Int32 keySize = 256;

            byte[] initVectorBytes = new byte[16];
            rngCsp.GetBytes(initVectorBytes);

            byte[] saltBytes = new byte[32];
            rngCsp.GetBytes(saltBytes);

            // The count doubles every two years past 2012. A year offset of 4 gives floor(4 / 2) =
            // 2, so 64000 * 2^2 = 256000. It stops at 2^7 (from 2026), the largest power of two
            // whose multiplier fits the one byte it is stored in.
            Int32 iterations = (Int32)((64000 * Math.Pow(2, Math.Min(7, Math.Floor(((DateTime.Now.Year - 2012) / 2d))))));
            // Only the multiplier is stored, so 256000 is saved as 4. Decrypt rebuilds the count
            // as 64000 * 4.
            byte iterationsMultiplier = (Byte)(iterations / 64000);

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // The salt is the random one generated above, so the key differs on every call even
            // with the same passphrase.
            var passwordKeyDerivation = new System.Security.Cryptography.PasswordDeriveBytes(passPhrase,
                                                                                  saltBytes,
                                                                                  hashAlgorithm,
                                                                                  iterations);
            // Dividing 256 by 8 gives the 32 bytes that a 256-bit AES key needs.
            byte[] keyBytes = passwordKeyDerivation.GetBytes(keySize / 8);
            var symmetricKey = new System.Security.Cryptography.AesCryptoServiceProvider();
            symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;

            using (passwordKeyDerivation)
            using (symmetricKey)
            using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
            {
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // Writes the padded final block; the ToArray below would miss that block if it
                    // were read before this call.
                    cryptoStream.FlushFinalBlock();

                    var cipherTextBytes = memoryStream.ToArray();
                    memoryStream.Close();
                    cryptoStream.Close();

                    // https://stackoverflow.com/a/4445312
                    int combinedLength = 1 + 1 + initVectorBytes.Length + saltBytes.Length + cipherTextBytes.Length;
                    var combinedArray = new byte[combinedLength];
                    combinedArray[0] = version;
                    combinedArray[1] = iterationsMultiplier;
                    // These offsets must match the BlockCopy offsets in Decrypt.
                    System.Buffer.BlockCopy(initVectorBytes, 0, combinedArray, 2, initVectorBytes.Length);
                    System.Buffer.BlockCopy(saltBytes, 0, combinedArray, 2 + initVectorBytes.Length, saltBytes.Length);
                    System.Buffer.BlockCopy(cipherTextBytes, 0, combinedArray, 2 + initVectorBytes.Length + saltBytes.Length, cipherTextBytes.Length);

                    return Convert.ToBase64String(combinedArray);
                }
            }
        }

        /// <summary>
        /// Expects the layout Encrypt produces. Invalid Base64 throws FormatException, and a
        /// payload under 50 bytes makes the ciphertext length negative, which throws
        /// OverflowException when the array is created.
        /// </summary>
        public static String Decrypt(String cipherText)
        {
            String passPhrase = "REPLACE_WITH_PASSPHRASE";
            String hashAlgorithm = "SHA256CryptoServiceProvider";
            Int32 keySize = 256;

            byte[] cipherTextBytesWithSaltAndIterationBytes = Convert.FromBase64String(cipherText);
            byte[] cipherTextVersion = new byte[1];
            byte[] cipherTextIterationsBytes = new byte[1];
            byte[] cipherTextInitVectorBytes = new byte[16];
            byte[] cipherTextSaltBytes = new byte[32];

            // Everything after the 50 header bytes (1 + 1 + 16 + 32) is ciphertext, so an
            // 88-character string decodes to 66 bytes and leaves 16.
            byte[] cipherTextBytes = new byte[cipherTextBytesWithSaltAndIterationBytes.Length - (cipherTextVersion.Length + cipherTextIterationsBytes.Length + cipherTextInitVectorBytes.Length + cipherTextSaltBytes.Length)];

            // Copy each byte group to its buffer
            System.Buffer.BlockCopy(cipherTextBytesWithSaltAndIterationBytes, 0, cipherTextVersion, 0, cipherTextVersion.Length);
            System.Buffer.BlockCopy(cipherTextBytesWithSaltAndIterationBytes, cipherTextVersion.Length, cipherTextIterationsBytes, 0, cipherTextIterationsBytes.Length);
            System.Buffer.BlockCopy(cipherTextBytesWithSaltAndIterationBytes, cipherTextVersion.Length + cipherTextIterationsBytes.Length, cipherTextInitVectorBytes, 0, cipherTextInitVectorBytes.Length);
            System.Buffer.BlockCopy(cipherTextBytesWithSaltAndIterationBytes, cipherTextVersion.Length + cipherTextIterationsBytes.Length + cipherTextInitVectorBytes.Length, cipherTextSaltBytes, 0, cipherTextSaltBytes.Length);
            System.Buffer.BlockCopy(cipherTextBytesWithSaltAndIterationBytes, cipherTextVersion.Length + cipherTextIterationsBytes.Length + cipherTextInitVectorBytes.Length + cipherTextSaltBytes.Length, cipherTextBytes, 0, cipherTextBytes.Length);

            // Rebuilds the count from the stored multiplier, so a stored 4 gives 256000, the count
            // Encrypt used, whatever year Decrypt runs in.
            var passwordKeyDerivation = new System.Security.Cryptography.PasswordDeriveBytes(passPhrase,
                                                                                  cipherTextSaltBytes,
                                                                                  hashAlgorithm,
                                                                                  64000 * cipherTextIterationsBytes[0]);

            // Uses the same 32-byte length as Encrypt. A different passphrase, salt or count
            // yields a different key, and the final block then usually fails its padding check
            // with a CryptographicException.
            byte[] keyBytes = passwordKeyDerivation.GetBytes(keySize / 8);
            var symmetricKey = new System.Security.Cryptography.AesCryptoServiceProvider();
            symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;

            using (passwordKeyDerivation)
            using (symmetricKey)
            using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, cipherTextInitVectorBytes))
            {
                using (var memoryStream = new System.IO.MemoryStream(cipherTextBytes))
                {
                    using (var cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        // Plaintext is never longer than the padded ciphertext, so this buffer is
                        // large enough.
                        var plainTextBytes = new byte[cipherTextBytes.Length];
                        var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                        memoryStream.Close();
                        cryptoStream.Close();

                        // The count drops the removed padding: 16 ciphertext bytes for a 5-byte
                        // input return 5 bytes.
                        return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                    }
                }
            }
        }
    }
}
