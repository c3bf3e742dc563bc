/*
 * Loads and saves the application configuration. It lives in a per-process folder under
 * ProgramData, either as plaintext JSON or encrypted with DPAPI at machine scope. Path lookups
 * first move any file found at the mapped application path into that folder. Encrypt turns a
 * plaintext JSON file into the encrypted form and then deletes the plaintext. Each encrypted write
 * uses 64 fresh random entropy bytes, kept in an NTFS alternate data stream named "entropy" on the
 * same file, so ReadFromPath can decrypt only while the file and its stream stay together.
 */
using ControlPanelIntegrationCommon;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ControlPanelIntegrationCommon
{
    public class ConfigurationManager
    {
        private class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CreateFileW(
              [MarshalAs(UnmanagedType.LPWStr)] string filename,
              [MarshalAs(UnmanagedType.U4)] FileAccess access,
              [MarshalAs(UnmanagedType.U4)] FileShare share,
              IntPtr securityAttributes,
              [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
              [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
              IntPtr templateFile);
        }

        #region CONSTANTS

        /// <summary>
        /// Configuration files go in a subfolder of this directory named after the current process.
        /// </summary>
        public const string CONFIGURATION_BASE_DIRECTORY = "C:\\ProgramData";
        public const string JSON_CONFIGURATION_FILENAME = "Application.json";
        public const string ENCRYPTED_CONFIGURATION_FILENAME = "Application.dat";

        #endregion

        #region FILES

        /// <summary>
        /// Reads plaintext JSON, fills in missing installation values, writes the encrypted file,
        /// deletes the JSON and returns the configuration that was stored.
        /// </summary>
        public static ApplicationConfiguration Encrypt(string jsonFilename, string encryptedFilename)
        {
            string source = File.ReadAllText(jsonFilename);

            // Only failures after the file has been read are logged and alerted; a missing or
            // unreadable JSON file throws from ReadAllText above without either.
            try
            {
                var configuration = JsonConvert.DeserializeObject<ApplicationConfiguration>(source);

                // Unset values are filled in once here and then persist in the encrypted file, so
                // later reads see a stable id and date.
                if (configuration.InstallationId == default(Guid))
                    configuration.InstallationId = Guid.NewGuid();

                if (configuration.InstallationDate == default(DateTime))
                    configuration.InstallationDate = DateTime.Now;

                WriteEncryptedToPath(encryptedFilename, configuration);

                // The plaintext is deleted only after the encrypted write succeeds; if writing
                // throws, the JSON file stays in place.
                File.Delete(jsonFilename);

                return configuration;
            }
            catch (Exception ex)
            {
                // Logs the error, sends an alert email and rethrows the original exception with
                // its stack trace intact.
                Logging.Log.Fatal(ex, $"Error Reading Configuration File: {jsonFilename}");
                Util.SendEmailAsync($"{Process.GetCurrentProcess().ProcessName}@monitor.example", "alerts@monitor.example", $"Error Reading Configuration File On [{Environment.MachineName}]", $"Error Reading Configuration File On [{Environment.MachineName}]: {jsonFilename}");
                throw;
            }
        }

        /// <summary>
        /// Returns the ProgramData path for the JSON file, first moving any copy found at the
        /// mapped application path into it.
        /// </summary>
        public static string GetJsonConfigurationPath()
        {
            string newLocation = GetOrCreateConfigDirectory(JSON_CONFIGURATION_FILENAME);
            // Moves the configuration file to the non-web exposed config folder
            string oldLocation = Util.MapPath(JSON_CONFIGURATION_FILENAME);

            if (File.Exists(oldLocation))
            {
                // Moves into the ProgramData folder that GetOrCreateConfigDirectory created above;
                // File.Move throws if a file is already there.
                File.Move(oldLocation, newLocation);
            }

            return newLocation;
        }

        public static string GetEncryptedConfigurationPath()
        {
            // Same relocation as GetJsonConfigurationPath, applied to the encrypted file.
            string newLocation = GetOrCreateConfigDirectory(ENCRYPTED_CONFIGURATION_FILENAME);
            // Moves the configuration file to the non-web exposed config folder
            string oldLocation = Util.MapPath(ENCRYPTED_CONFIGURATION_FILENAME);

            if (File.Exists(oldLocation))
            {
                File.Move(oldLocation, newLocation);
            }

            return newLocation;
        }

        public static string GetOrCreateConfigDirectory(string configurationFileName)
        {
            var configFilePath = Path.Combine(CONFIGURATION_BASE_DIRECTORY, Process.GetCurrentProcess().ProcessName);

            if (!Directory.Exists(configFilePath))
            {
                Directory.CreateDirectory(configFilePath);
            }

            return Path.Combine(configFilePath, configurationFileName);
        }

        public static ApplicationConfiguration ReadJson()
        {
            // Goes through GetJsonConfigurationPath, so the relocation side effect happens here
            // too; no decryption is involved.
            return JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(GetJsonConfigurationPath()));
        }

        public static ApplicationConfiguration ReadEncrypted()
        {
            return ReadFromPath(GetEncryptedConfigurationPath());
        }

        /// <summary>
        /// Reverses WriteEncryptedToPath: reads the ciphertext, reads exactly 64 entropy bytes from
        /// the alternate stream, decrypts at machine scope and deserializes the JSON.
        /// </summary>
        public static ApplicationConfiguration ReadFromPath(string filename)
        {
            byte[] encryptedData = File.ReadAllBytes(filename);
            byte[] entropy = new byte[64];

            var file = NativeMethods.CreateFileW(
              $"{filename}:entropy",
              FileAccess.Read,
              FileShare.Read,
              IntPtr.Zero,
              FileMode.Open,
              FileAttributes.Normal,
              IntPtr.Zero);
            // -1 is INVALID_HANDLE_VALUE; the Win32 error, such as a missing stream, is turned
            // into a thrown exception.
            if (file.ToInt32() == -1)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            else
                using (var handle = new SafeFileHandle(file, ownsHandle: true))
                    using (var stream = new FileStream(handle, FileAccess.Read))
                    {
                        int index = 0;
                        // Loops because Read may return fewer bytes than requested; reaching end
                        // of stream before 64 bytes means the stored entropy is truncated.
                        while (index < entropy.Length)
                        {
                            int read = stream.Read(entropy, index, entropy.Length - index);
                            if (read == 0)
                                throw new Exception("Entropy stream is partially missing from configuration file.");
                            index += read;
                        }
                    }

            // Decryption needs the same entropy bytes passed to Protect and, with LocalMachine
            // scope, the machine that encrypted the data; otherwise a CryptographicException
            // escapes before the try below.
            byte[] data = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.LocalMachine);

            string source = Encoding.UTF8.GetString(data);

            // Only JSON parsing errors take the log and alert path; file and decryption errors
            // above propagate without them.
            try
            {
                return JsonConvert.DeserializeObject<ApplicationConfiguration>(source);
            }
            catch (Exception ex)
            {
                Logging.Log.Fatal(ex, $"Error Reading Configuration File: {filename}");
                Util.SendEmailAsync($"{Process.GetCurrentProcess().ProcessName}@monitor.example", "alerts@monitor.example", $"Error Reading Configuration File On [{Environment.MachineName}]", $"Error Reading Configuration File On [{Environment.MachineName}]: {filename}");
                throw;
            }
        }

        /// <summary>
        /// Serializes to UTF-8 JSON, protects it with new random entropy, then writes the
        /// ciphertext to the file and the entropy to its ":entropy" stream.
        /// </summary>
        public static void WriteEncryptedToPath(string filename, ApplicationConfiguration configuration)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(configuration));
            byte[] entropy = new byte[64];

            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(entropy);

            byte[] encryptedData = ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine);

            // The ciphertext and the entropy are written in two separate steps, and ReadFromPath
            // needs both to succeed before it can decrypt.
            File.WriteAllBytes(filename, encryptedData);

            // FileMode.Create replaces any earlier entropy, and FileShare.None blocks other opens
            // while it is being written.
            var file = NativeMethods.CreateFileW(
              $"{filename}:entropy",
              FileAccess.Write,
              FileShare.None,
              IntPtr.Zero,
              FileMode.Create,
              FileAttributes.Normal,
              IntPtr.Zero);
            if (file.ToInt32() == -1)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            else
                using (var handle = new SafeFileHandle(file, ownsHandle: true))
                    using (var stream = new FileStream(handle, FileAccess.Write))
                        stream.Write(entropy, 0, entropy.Length);
        }

        public static void WriteEncrypted(ApplicationConfiguration configuration)
        {
            // Resolving the path first moves any file left at the mapped application location,
            // which this write then overwrites.
            WriteEncryptedToPath(GetEncryptedConfigurationPath(), configuration);
        }

        #endregion
    }
}
