using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ControlPanelIntegrationCommon
{
    public static class ServiceManager
    {
        /// <summary>
        /// Both install paths are computed once, when the type initializes, from the display-name
        /// constants below; reading those constants before their declaration is fine because consts
        /// are compile-time values.
        /// </summary>
        public static readonly string UPDATE_SERVICE_INSTALL_PATH = Environment.ExpandEnvironmentVariables(String.Format("%ProgramFiles%\\{0}", UPDATE_SERVICE_DISPLAY_NAME));
        public static readonly string INTEGRATION_SERVICE_INSTALL_PATH = Environment.ExpandEnvironmentVariables(String.Format("%ProgramFiles%\\{0}", INTEGRATION_SERVICE_DISPLAY_NAME));
        /// <summary>
        /// A fixed path to the 64-bit .NET 4 InstallUtil that is not probed or checked before
        /// InstallService runs it.
        /// </summary>
        public static readonly string DOTNET_INSTALLUTIL_PATH = Environment.ExpandEnvironmentVariables("%windir%\\Microsoft.NET\\Framework64\\v4.0.30319\\InstallUtil.exe");
        /// <summary>
        /// Used only by InstallService to set the service's recovery actions after it first starts.
        /// </summary>
        public static readonly string SC_EXE_PATH = Environment.ExpandEnvironmentVariables("%windir%\\System32\\sc.exe");

        /// <summary>
        /// The short names are the service keys used in the registry and by ServiceController; the
        /// process names are compared with Process.ProcessName in the update guard, so they must
        /// match the executable name without its extension.
        /// </summary>
        public const string UPDATE_SERVICE_NAME = "CPUT";
        public const string UPDATE_SERVICE_DISPLAY_NAME = "Control Panel Update Tools";
        public const string UPDATE_SERVICE_DESCRIPTION = "Allows updates and maintenance to be applied to the 'Control Panel Integration Tools' service.";
        public const string UPDATE_SERVICE_PROCSESS_NAME = "controlpanel-update-tools";

        public const string INTEGRATION_SERVICE_NAME = "CPIT";
        public const string INTEGRATION_SERVICE_DISPLAY_NAME = "Control Panel Integration Tools";
        public const string INTEGRATION_SERVICE_DESCRIPTION = "Allows control panel to integrate with server.  Disabling or deleting this service will disable all control panel functionality related to this server.";
        public const string INTEGRATION_SERVICE_PROCESS_NAME = "controlpanel-integration-tools";

        /// <summary>
        /// Builds a complete ApplicationConfiguration and hands it to
        /// ConfigurationManager.WriteEncrypted, which decides where the encrypted file goes. The
        /// record holds the given installation id, the current local time, a fixed client
        /// allow-list, a certificate thumbprint and HTTPS port 2086. The caller's dictionary is
        /// stored as given, so a null argument becomes a null DynamicConfiguration.
        /// </summary>
        public static void GenerateDefaultConfig(string installPath, Guid installationId, Dictionary<string, string> dynamicConfiguration)
        {
            ConfigurationManager.WriteEncrypted(new ApplicationConfiguration
            {
                InstallationId = installationId,
                InstallationDate = DateTime.Now,
                Authentication = new Webserver.Middleware.AuthenticationConfiguration
                {
                    AllowedClientIPs = new System.Collections.Generic.HashSet<string>
                    {
                        "203.0.113.1",
                        "203.0.113.2",
                        "203.0.113.3",
                        "203.0.113.4",
                        "203.0.113.5",
                        "203.0.113.6",
                        "203.0.113.7",
                        "203.0.113.8",
                        "203.0.113.9",
                        "10.10.22.1",
                        "203.0.113.10",
                        "203.0.113.11",
                        "203.0.113.12",
                        "203.0.113.13",
                        "203.0.113.14",
                        "203.0.113.15",
                        "192.168.1.235",
                        "192.168.1.241",
                        "203.0.113.16",
                        "10.4.12.15",
                        "10.10.20.201",
                        "203.0.113.17",
                        "203.0.113.18",
                        "203.0.113.19",
                        "203.0.113.20",
                        "203.0.113.21",
                        "203.0.113.22",
                    },
                    CertificateThumbprint = "e5eac192955301f710580f7b38aff43205c80847"
                },
                Https = new HttpsConfiguration
                {
                    Port = 2086
                },
                DynamicConfiguration = dynamicConfiguration
            });
        }

        /// <summary>
        /// Same record as the overload above but with no InstallationId set here; the allow-list,
        /// thumbprint and port are repeated literally, so a change to one overload has to be made
        /// in the other by hand.
        /// </summary>
        public static void GenerateDefaultConfig(string installPath, Dictionary<string, string> dynamicConfiguration)
        {
            ConfigurationManager.WriteEncrypted(new ApplicationConfiguration
            {
                InstallationDate = DateTime.Now,
                Authentication = new Webserver.Middleware.AuthenticationConfiguration
                {
                    AllowedClientIPs = new System.Collections.Generic.HashSet<string>
                    {
                        "203.0.113.1",
                        "203.0.113.2",
                        "203.0.113.3",
                        "203.0.113.4",
                        "203.0.113.5",
                        "203.0.113.6",
                        "203.0.113.7",
                        "203.0.113.8",
                        "203.0.113.9",
                        "10.10.22.1",
                        "203.0.113.10",
                        "203.0.113.11",
                        "203.0.113.12",
                        "203.0.113.13",
                        "203.0.113.14",
                        "203.0.113.15",
                        "192.168.1.235",
                        "192.168.1.241",
                        "203.0.113.16",
                        "10.4.12.15",
                        "10.10.20.201",
                        "203.0.113.17",
                        "203.0.113.18",
                        "203.0.113.19",
                        "203.0.113.20",
                        "203.0.113.21",
                        "203.0.113.22",
                    },
                    CertificateThumbprint = "e5eac192955301f710580f7b38aff43205c80847"
                },
                Https = new HttpsConfiguration
                {
                    Port = 2086
                },
                DynamicConfiguration = dynamicConfiguration
            });
        }

        /// <summary>
        /// Reads HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;\ImagePath and returns false,
        /// with a null path, when the service's key does not exist. GetVersion, Update and
        /// UpdateFromContents all rely on it to find the installed executable.
        /// </summary>
        public static bool TryGetServiceExePath(string serviceName, out string exePath)
        {
            // A null or empty name throws here, before any registry access.
            if (String.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException(serviceName);

            using (var serviceKey = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName)))
            {
                if (serviceKey == null)
                {
                    exePath = null;
                    return false;
                }

                // Every double quote is removed, so a quoted ImagePath such as "D:\Svc\svc.exe"
                // comes back as D:\Svc\svc.exe, usable directly as a file path.
                exePath = ((string)serviceKey.GetValue("ImagePath")).Replace("\"", "");
                return true;
            }
        }

        /// <summary>
        /// Fresh install only: it refuses any name the service manager already knows, so existing
        /// installs must go through Update. The configuration string is written verbatim as the
        /// JSON configuration file, and displayName appears only in log messages. The downloaded
        /// package is deleted whether or not installation succeeds.
        /// </summary>
        public static void Install(string serviceName, string displayName, string serviceProcessName, string installPath, string downloadUrl, string configuration)
        {
            Logging.Log.Info(String.Format("Checking for existing service with name [{0}]...", serviceName));
            if (ServiceExists(serviceName))
                throw new InvalidOperationException(String.Format("The service [{0}] already exists.  Use the [{1}.{2}] function to update an existing service.", serviceName, "ServiceManager", "Update"));
            Logging.Log.Info("Existing service not found.  Continueing with install...");

            Logging.Log.Info(String.Format("Downloading install package from [{0}]...", downloadUrl));
            // Downloaded outside the try block, so a failed download throws before there is a temp
            // file to clean up.
            string installPackagePath = DownloadPackage(downloadUrl);
            Logging.Log.Info(String.Format("Install package downloaded to [{0}]", installPackagePath));

            try
            {
                Logging.Log.Info(String.Format("Installing SFX package files to [{0}]...", installPath));
                // deleteExisting defaults to true, so an existing install directory is backed up,
                // replaced and rolled back on extraction failure, as InstallSfxPackage describes.
                InstallSfxPackage(installPackagePath, installPath);
                Logging.Log.Info("SFX package files installed");

                var configPath = Path.Combine(installPath, ConfigurationManager.JSON_CONFIGURATION_FILENAME);
                Logging.Log.Info(String.Format("Writing configuration file to [{0}]...", configPath));
                // Written after extraction so the file lands in the freshly populated directory
                // and overwrites any file of the same name the package carried.
                WriteConfigurationFile(configPath, configuration);
                Logging.Log.Info("Configuration file written");

                Logging.Log.Info(String.Format("Installing service [Name: {0}] [Display Name: {1}]...", serviceName, displayName));
                // Registration comes last because InstallService starts the service at once, and
                // the executable and configuration must already be in place.
                InstallService(serviceName, serviceProcessName, installPath);
                Logging.Log.Info("Service installation completed");
            }
            finally
            {
                // The delete has its own try so that a cleanup failure inside this finally is only
                // logged and cannot replace an exception already thrown by the install steps.
                try
                {
                    Logging.Log.Info(String.Format("Cleaning up install package at [{0}]", installPackagePath));
                    File.Delete(installPackagePath);
                    Logging.Log.Info("Install package removed");
                }
                catch
                {
                    Logging.Log.Warn(String.Format("Unable to cleanup installation package for [{0}] at: [{1}]", displayName, installPackagePath));
                }
            }
        }

        /// <summary>
        /// The executable is expected at installPath\&lt;serviceProcessName&gt;.exe; for example,
        /// D:\Svc and "svc" give D:\Svc\svc.exe, quoted so paths with spaces survive as one
        /// argument. InstallUtil registers whatever installer the executable contains, so
        /// serviceName must match the name that installer registers or the ServiceController below
        /// will not find it.
        /// </summary>
        public static void InstallService(string serviceName, string serviceProcessName, string installPath)
        {
            var servicePath = Path.Combine(installPath, String.Format("{0}.exe", serviceProcessName));

            // Using system installutil functon to install service
            Shell.Exec(DOTNET_INSTALLUTIL_PATH, String.Format("\"{0}\"", servicePath));

            Logging.Log.Debug(String.Format("Starting service {0}...", serviceName));
            // WaitForStatus throws a timeout exception if the service is not Running within three
            // minutes, which ends the method before the recovery actions are set.
            using (ServiceController serviceController = new ServiceController(serviceName))
            {
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3d));
            }
            Logging.Log.Debug("Service started");

            // Using system sc.exe to set service recovery. (Restart after 5s for the first three failures)
            string scOutput = Shell.Exec(SC_EXE_PATH, String.Format("failure {0} reset= 86400 actions= restart/5000/restart/5000/restart/5000", serviceName));
            // sc.exe reports success only in its output text, so that text is searched; reset=
            // 86400 clears the failure count after one day, and each of the three restart/5000
            // actions restarts after 5000 ms. A failure here is only logged, leaving an installed,
            // running service without recovery actions.
            if (!scOutput.Contains("ChangeServiceConfig2 SUCCESS"))
            {
                Logging.Log.Error(String.Format("Error setting service failure actions for [{0}] service: {1}", serviceName, scOutput));
            }
        }

        /// <summary>
        /// The backup path is the destination with any trailing backslash trimmed plus "-backup",
        /// so both D:\Svc and D:\Svc\ back up to D:\Svc-backup; the trim matters because Update
        /// passes a directory ending in a backslash. With an existing destination, the old
        /// directory is renamed aside, the package is extracted into a new one, and the encrypted
        /// configuration and Logs are carried over before the backup is deleted.
        /// </summary>
        public static void InstallSfxPackage(string installPackagePath, string destinationPath, bool deleteExisting = true)
        {
            var destinationBackupPath = String.Format("{0}-backup", destinationPath.TrimEnd('\\'));
            // When deleteExisting is false or the directory does not yet exist, the package is
            // extracted straight into the destination with no backup and no rollback.
            if (deleteExisting && Directory.Exists(destinationPath))
            {
                Logging.Log.Info(String.Format("Destination directory [{0}] exists, moving up to [{1}]...", destinationPath, destinationBackupPath));
                // A backup left behind by an earlier interrupted run is deleted first, because
                // Directory.Move fails when its target already exists.
                if (Directory.Exists(destinationBackupPath))
                {
                    Logging.Log.Error(String.Format("Backup directory [{0}] already exists.  Deleting...", destinationBackupPath));
                    Directory.Delete(destinationBackupPath, true);
                    Logging.Log.Warn(String.Format("Existing backup directory [{0}] deleted", destinationBackupPath));
                }

                // Renaming rather than copying gives extraction an empty directory, so files
                // dropped from the new package do not linger; Update stops the service before it
                // calls this.
                Directory.Move(destinationPath, destinationBackupPath);
                Logging.Log.Info("Existing destination directory moved");

                try
                {
                    extractSfxArchive(installPackagePath, destinationPath);
                }
                catch (Exception exc)
                {
                    // Rollback: any partial extraction is removed, the backup is renamed back into
                    // place, and the bare throw rethrows the original exception with its stack
                    // trace intact.
                    Logging.Log.Error(exc, String.Format("Error extracting archive [{0}] to [{1}].  Restoring original directory...", installPackagePath, destinationPath));
                    if (Directory.Exists(destinationPath))
                    {
                        Logging.Log.Warn(String.Format("Deleting directory [{0}] due to failed archive extraction before restoring original directory...", destinationPath));
                        Directory.Delete(destinationPath, true);
                        Logging.Log.Warn("Directory deleted successfully");
                    }
                    Directory.Move(destinationBackupPath, destinationPath);
                    Logging.Log.Warn("Original directory restored");

                    throw;
                }

                // Only after a successful extraction is the encrypted configuration copied from
                // the old install; File.Copy without overwrite throws if the new package already
                // contains a file of that name.
                var appConfigPath = Path.Combine(destinationBackupPath, ConfigurationManager.ENCRYPTED_CONFIGURATION_FILENAME);
                if (File.Exists(appConfigPath))
                {
                    Logging.Log.Info("Copying configuration file from backup of destination directory...");
                    File.Copy(appConfigPath, Path.Combine(destinationPath, ConfigurationManager.ENCRYPTED_CONFIGURATION_FILENAME));
                    Logging.Log.Info("Configuration file copied");
                }

                // Logs are moved rather than copied, so the log history follows the service into
                // the new directory instead of being deleted with the backup.
                var backupLogDirectoryPath = Path.Combine(destinationBackupPath, "Logs");
                if (Directory.Exists(backupLogDirectoryPath))
                {
                    Logging.Log.Info("Moving 'Logs' directory from backup of destination directory...");
                    Directory.Move(backupLogDirectoryPath, Path.Combine(destinationPath, "Logs"));
                    Logging.Log.Info("The 'Logs' directory has been moved");
                }

                Logging.Log.Info("Removing backup of destination directory...");
                // The backup is deleted last, after everything worth keeping has been taken from
                // it.
                Directory.Delete(destinationBackupPath, true);
                Logging.Log.Info("Backup of destination directory removed");
            }
            else
            {
                extractSfxArchive(installPackagePath, destinationPath);
            }
        }

        /// <summary>
        /// Runs the package executable itself: -y answers its prompts with yes, and -o, quoted as
        /// one argument together with the directory, sets the output directory, so D:\Svc gives -y
        /// "-oD:\Svc". The directory is created first, and any nonzero exit code within the
        /// 10-second limit passed to Shell.ShellExec is thrown, which triggers InstallSfxPackage's
        /// rollback.
        /// </summary>
        private static void extractSfxArchive(string installPackagePath, string destinationPath)
        {
            Directory.CreateDirectory(destinationPath);

            var exitCode = Shell.ShellExec(installPackagePath, String.Format("-y \"-o{0}\"", destinationPath), TimeSpan.FromSeconds(10));
            if (exitCode != 0) throw new Exception(String.Format("Error extracting 7-zip sfx archive.  Exit code: [{0}]", exitCode));
        }

        /// <summary>
        /// The Uri is parsed before the temp path is taken, so a malformed URL throws
        /// UriFormatException before any file is reserved. The caller owns the returned file and
        /// must delete it, as Install does in its finally block.
        /// </summary>
        public static string DownloadPackage(string downloadUrl)
        {
            var address = new Uri(downloadUrl);
            string tempPath = Util.GetTempFile("exe");
            using (WebClient webClient = new WebClient())
                webClient.DownloadFile(address, tempPath);

            return tempPath;
        }

        /// <summary>
        /// Takes the executable path from the registry and reads its assembly version from
        /// metadata, returning the four-part form such as 1.2.3.4. A missing service is logged and
        /// thrown as ServiceNotFoundException, and an executable that is not a .NET assembly makes
        /// GetAssemblyName throw.
        /// </summary>
        public static string GetVersion(string serviceName)
        {
            string servicePath;
            if (!TryGetServiceExePath(serviceName, out servicePath))
            {
                var message = String.Format("{0} Service installation not found. Expected key in registry at: [SYSTEM\\CurrentControlSet\\Services\\{1}]", serviceName, serviceName);
                Logging.Log.Error(message);
                throw new ServiceNotFoundException(message);
            }

            return System.Reflection.AssemblyName.GetAssemblyName(servicePath).Version.ToString();
        }

        /// <summary>
        /// Replaces an installed service's files with a downloaded package while keeping its
        /// encrypted configuration and logs. Checks run before the service is stopped; once it is
        /// stopped, every later step sits inside a try whose finally restarts the service, so a
        /// failed download or a rolled-back extraction still brings the old files back up. Each
        /// nested catch logs and rethrows, so one failure can produce several error entries, for
        /// example an extraction error followed by a download error.
        /// </summary>
        public static void Update(string serviceName, string processName, string sourceUrl, string configuration)
        {
            var sourcePath = Util.GetTempFile("exe");

            // Verify that the service exists.
            string servicePath;
            if (!TryGetServiceExePath(serviceName, out servicePath))
            {
                var message = String.Format("[{0}] installation not found in registry. Expected key in registry at: [SYSTEM\\CurrentControlSet\\Services\\{1}]", serviceName, serviceName);
                Logging.Log.Error(message);
                throw new ServiceNotFoundException(message);
            }
            // Keeps everything up to and including the last backslash, so D:\Svc\svc.exe gives
            // D:\Svc\, the directory InstallSfxPackage replaces.
            var destinationPath = servicePath.Substring(0, servicePath.LastIndexOf('\\') + 1);

            // Don't allow updating the service that's processing this update!
            var currentProcess = Process.GetCurrentProcess();
            // A service is refused only when both the current process and the target are the same
            // named pair; the update-tools process may therefore update the integration service,
            // and the reverse is also allowed.
            if ((currentProcess.ProcessName == UPDATE_SERVICE_PROCSESS_NAME && serviceName == UPDATE_SERVICE_NAME) ||
                (currentProcess.ProcessName == INTEGRATION_SERVICE_PROCESS_NAME && serviceName == INTEGRATION_SERVICE_NAME))
            {
                throw new ArgumentException("Invalid service name: Service to be stopped cannot be the same as the service processing this request. Aborting Update Process...");
            }
            // The registry key can outlive a service registration, so the service manager's list
            // is checked as well.
            if (!ServiceExists(serviceName))
            {
                var message = String.Format("Unable to locate Service: [{0}]. Aborting Update process...", serviceName);
                Logging.Log.Error(message);
                throw new ServiceNotFoundException(message);
            }

            //Stop the service
            Logging.Log.Info(String.Format("Attempting to stop service [{0}]...", serviceName));
            // Called before the try, so a failure to stop or kill throws without the finally, and
            // no restart is attempted.
            AttemptStopService(serviceName, processName);
            Logging.Log.Info("Service stopped");
            try
            {
                //Download update package
                try
                {
                    Logging.Log.Info(String.Format("Downloading update package to [{0}]...", sourcePath));
                    // DownloadUpdatePackage logs the destination path itself and rethrows the
                    // original error.
                    DownloadUpdatePackage(sourceUrl, sourcePath);
                    Logging.Log.Info("Update package downloaded");

                    try
                    {
                        try
                        {
                            Logging.Log.Info(String.Format("Extracting SFX update package to [{0}]...", destinationPath));
                            // Only the encrypted configuration and Logs are carried over from the
                            // old directory, so the JSON configuration file now present is
                            // whatever the package shipped, unless one is written below.
                            InstallSfxPackage(sourcePath, destinationPath);
                            Logging.Log.Info("Update package extracted");

                            try
                            {
                                var configPath = Path.Combine(destinationPath, ConfigurationManager.JSON_CONFIGURATION_FILENAME);
                                // A null or empty configuration leaves that packaged file as it is
                                // rather than clearing it.
                                if (!String.IsNullOrEmpty(configuration))
                                {
                                    Logging.Log.Info(String.Format("Writing configuration file to [{0}]...", configPath));
                                    WriteConfigurationFile(configPath, configuration);
                                    Logging.Log.Info(String.Format("Writing configuration file to [{0}]", configPath));
                                }
                                else
                                {
                                    Logging.Log.Info("No configuration update provided.  Not updating configuration.");
                                }
                            }
                            catch (Exception exc)
                            {
                                Logging.Log.Error(exc, "Error occurred while writing configuration file");
                                throw;
                            }
                        }
                        catch (Exception exc)
                        {
                            Logging.Log.Error(exc, "Error occurred during package extraction");
                            throw;
                        }
                    }
                    finally
                    {
                        // Delete the downloaded file.
                        Logging.Log.Info("Removing update package...");
                        // A failure to delete the temp package is logged as a warning so it does
                        // not replace an extraction or configuration error already on its way out.
                        try
                        {
                            File.Delete(sourcePath);
                        }
                        catch (Exception exc)
                        {
                            Logging.Log.Warn(String.Format("Failed to remove update package from [{0}]. Error: {1}", sourcePath, exc.ToString()));
                        }
                        Logging.Log.Info("Update package removed");
                    }
                }
                catch (Exception exc)
                {
                    Logging.Log.Error(exc, "Error occurred while downloading update package");
                    throw;
                }
            }
            finally
            {
                //Restart the service
                Logging.Log.Info(String.Format("Attempting to start service [{0}]...", serviceName));
                // Runs even after a failure above; if AttemptStartService throws here, its
                // exception replaces any exception already propagating from the try.
                AttemptStartService(serviceName);
                Logging.Log.Info("Service started");
            }
        }

        /// <summary>
        /// Same sequence and guards as Update, except that the package arrives as bytes in memory
        /// and is written to the temp file instead of being downloaded.
        /// </summary>
        public static void UpdateFromContents(string serviceName, string processName, byte[] updateContents, string configuration)
        {
            var sourcePath = Util.GetTempFile("exe");

            // Verify that the service exists.
            string servicePath;
            if (!TryGetServiceExePath(serviceName, out servicePath))
            {
                var message = String.Format("[{0}] installation not found in registry. Expected key in registry at: [SYSTEM\\CurrentControlSet\\Services\\{1}]", serviceName, serviceName);
                Logging.Log.Error(message);
                throw new ServiceNotFoundException(message);
            }
            // Keeps the trailing backslash, for example D:\Svc\svc.exe gives D:\Svc\.
            var destinationPath = servicePath.Substring(0, servicePath.LastIndexOf('\\') + 1);

            // Don't allow updating the service that's processing this update!
            var currentProcess = Process.GetCurrentProcess();
            // Blocks only the case where the running process would stop its own service.
            if ((currentProcess.ProcessName == UPDATE_SERVICE_PROCSESS_NAME && serviceName == UPDATE_SERVICE_NAME) ||
                (currentProcess.ProcessName == INTEGRATION_SERVICE_PROCESS_NAME && serviceName == INTEGRATION_SERVICE_NAME))
            {
                throw new ArgumentException("Invalid service name: Service to be stopped cannot be the same as the service processing this request. Aborting Update Process...");
            }
            if (!ServiceExists(serviceName))
            {
                var message = String.Format("Unable to locate Service: [{0}]. Aborting Update process...", serviceName);
                Logging.Log.Error(message);
                throw new ServiceNotFoundException(message);
            }

            //Stop the service
            Logging.Log.Info(String.Format("Attempting to stop service [{0}]...", serviceName));
            // Stopping happens outside the try, so a stop failure throws without a restart
            // attempt.
            AttemptStopService(serviceName, processName);
            Logging.Log.Info("Service stopped");
            try
            {
                try
                {
                    Logging.Log.Info(String.Format("Downloading update package to [{0}]...", sourcePath));
                    // Writing the bytes sits inside the try, so a null array or a write error
                    // still reaches the finally that restarts the service.
                    System.IO.File.WriteAllBytes(sourcePath, updateContents);
                    Logging.Log.Info("Update package downloaded");

                    try
                    {
                        try
                        {
                            Logging.Log.Info(String.Format("Extracting SFX update package to [{0}]...", destinationPath));
                            // Extracting over the service directory carries over only the
                            // encrypted configuration and Logs from the backup.
                            InstallSfxPackage(sourcePath, destinationPath);
                            Logging.Log.Info("Update package extracted");

                            try
                            {
                                var configPath = Path.Combine(destinationPath, ConfigurationManager.JSON_CONFIGURATION_FILENAME);
                                // A null or empty configuration keeps whatever JSON configuration
                                // file the package shipped.
                                if (!String.IsNullOrEmpty(configuration))
                                {
                                    Logging.Log.Info(String.Format("Writing configuration file to [{0}]...", configPath));
                                    WriteConfigurationFile(configPath, configuration);
                                    Logging.Log.Info(String.Format("Writing configuration file to [{0}]", configPath));
                                }
                                else
                                {
                                    Logging.Log.Info("No configuration update provided.  Not updating configuration.");
                                }
                            }
                            catch (Exception exc)
                            {
                                Logging.Log.Error(exc, "Error occurred while writing configuration file");
                                throw;
                            }
                        }
                        catch (Exception exc)
                        {
                            Logging.Log.Error(exc, "Error occurred during package extraction");
                            throw;
                        }
                    }
                    finally
                    {
                        // Delete the downloaded file.
                        Logging.Log.Info("Removing update package...");
                        try
                        {
                            File.Delete(sourcePath);
                        }
                        catch (Exception exc)
                        {
                            Logging.Log.Warn(String.Format("Failed to remove update package from [{0}]. Error: {1}", sourcePath, exc.ToString()));
                        }
                        Logging.Log.Info("Update package removed");
                    }
                }
                catch (Exception exc)
                {
                    Logging.Log.Error(exc, "Error occurred while downloading update package");
                    throw;
                }
            }
            finally
            {
                //Restart the service
                Logging.Log.Info(String.Format("Attempting to start service [{0}]...", serviceName));
                // Restarts the service whether or not the update succeeded, since after a rollback
                // the original files are back in place.
                AttemptStartService(serviceName);
                Logging.Log.Info("Service started");
            }
        }

        /// <summary>
        /// GetServices lists non-driver services, and the comparison is exact and case-sensitive,
        /// so "cpit" does not match a service registered as "CPIT".
        /// </summary>
        public static bool ServiceExists(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// File.WriteAllText with Encoding.UTF8 writes a byte-order mark ahead of the text and
        /// replaces any existing file.
        /// </summary>
        public static void WriteConfigurationFile(string configurationPath, string configuration)
        {
            File.WriteAllText(configurationPath, configuration, Encoding.UTF8);
        }

        /// <summary>
        /// Logs the target path along with the full exception, then rethrows with a bare throw so
        /// callers see the original WebClient exception unchanged.
        /// </summary>
        public static void DownloadUpdatePackage(string sourceUrl, string sourcePath)
        {
            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.DownloadFile(sourceUrl, sourcePath);
                }
                catch (Exception exc)
                {
                    var errorMessage = String.Format("Failed to download update package to [{0}]. Aborting Update Process - Error: {1}", sourcePath, exc.ToString());
                    Logging.Log.Error(errorMessage);
                    throw;
                }
            }
        }

        /// <summary>
        /// Extracts a zip archive entry by entry into destinationPath, overwriting existing files.
        /// Entries with an empty Name are directory entries and are skipped, and parent folders are
        /// not created, so a nested entry such as bin/a.dll needs destinationPath\bin to exist
        /// already.
        /// </summary>
        public static void ExtractUpdatePackage(string sourcePath, string destinationPath)
        {
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(sourcePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (String.IsNullOrEmpty(entry.Name))
                        {
                            Logging.Log.Debug(String.Format("Entering package directory: {0}...", entry.FullName));
                            continue;
                        }
                        Logging.Log.Debug(String.Format("Extracting package file: {0}...", entry.FullName));
                        entry.ExtractToFile(Path.Combine(destinationPath, entry.FullName), true);
                        Logging.Log.Debug("Package file extracted successfully");
                    }
                }
            }
            catch (Exception exc)
            {
                var errorMessage = String.Format("Failed to extract update package to [{0}]. Aborting Update Process - Error: {1}", destinationPath, exc.ToString());
                Logging.Log.Error(errorMessage);
                throw exc;
            }
        }

        /// <summary>
        /// Stop errors, such as the service not accepting a stop, are only warned about, and the
        /// outcome is judged by waiting up to one minute for Stopped. After a clean stop, the first
        /// process with the given name gets 30 seconds to exit before it is killed. If the wait
        /// fails, that process is killed at once, and the method throws only if the kill itself
        /// fails; when no such process exists it returns normally whatever the service status.
        /// </summary>
        public static void AttemptStopService(string serviceName, string processName)
        {
            using (var service = new ServiceController(serviceName))
            {
                Logging.Log.Info(String.Format("Initial status of [{0}] Service is: [{1}]", serviceName, service.Status.ToString()));
                try
                {
                    // Stop is skipped for an already stopped service; the wait below then returns
                    // at once.
                    if (service.Status != ServiceControllerStatus.Stopped)
                        service.Stop();
                }
                catch (Exception exception)
                {
                    Logging.Log.Warn(String.Format("Unable to stop service [{0}]. Error: {1}", serviceName, exception));
                }

                try
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1d));
                    Logging.Log.Info("Service stopped successfully.");

                    //Make sure the process is no longer running.
                    var process = Process.GetProcessesByName(processName).FirstOrDefault();
                    if (process != null)
                    {
                        Logging.Log.Info("Service process still running. Waiting 30 seconds for exit...");
                        // 30000 ms is the 30 seconds named in the log messages.
                        if (!process.WaitForExit(30000))
                        {
                            Logging.Log.Info("Service process still running after 30 seconds. Attempting to kill...");
                            process.Kill();
                        }
                    }
                    else
                    {
                        Logging.Log.Info("Service process verified NOT running...");
                    }
                }
                catch
                {
                    //Try to kill it and move on.
                    Logging.Log.Warn(String.Format("Failed to stop service [{0}]. Attempting to kill process...", serviceName));
                    var possibleProcess = Process.GetProcessesByName(processName).FirstOrDefault();
                    if (possibleProcess != null)
                    {
                        try
                        {

                            possibleProcess.Kill();
                            // Kill only starts termination, so a fixed 5000 ms pause gives the
                            // process time to release its files before the caller extracts over
                            // them.
                            Thread.Sleep(5000);

                        }
                        catch (Exception exc)
                        {
                            var message = String.Format("Unable to kill process for [{0}]. Error: {1}", serviceName, exc.ToString());
                            Logging.Log.Error(message);
                            throw exc;
                        }
                    }

                }
                Logging.Log.Info(String.Format("End status of [{0}] Service is: [{1}]", serviceName, service.Status.ToString()));
            }
        }

        /// <summary>
        /// A failed Start call, which includes a service that is already running, is only warned
        /// about. The three-minute wait for Running decides the outcome and throws after logging
        /// when it times out, so an already running service passes.
        /// </summary>
        public static void AttemptStartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                Logging.Log.Info(String.Format("Initial status of [{0}] Service is: [{1}]", serviceName, service.Status.ToString()));
                try
                {
                    service.Start();
                }
                catch (Exception exception)
                {
                    Logging.Log.Warn(String.Format("Failed to start service [{0}]. Error: {1}", serviceName, exception.ToString()));
                }

                try
                {
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3d));
                    Logging.Log.Info(String.Format("Service [{0}] started successfully. Continuing...", serviceName));
                }
                catch (Exception exception)
                {
                    var errorMessage = String.Format("Service [{0}] failed to start within 15 seconds. Error: {1}", serviceName, exception.ToString());
                    Logging.Log.Error(errorMessage);
                    throw;
                }
                Logging.Log.Info(String.Format("End status of [{0}] Service is: [{1}]", serviceName, service.Status.ToString()));
            }
        }


        /// <summary>
        /// Exit codes: 1 for an installation id that Guid.TryParse rejects, 3 when the service
        /// already exists, and 0 on success; other failures surface as exceptions from the calls
        /// below. Nothing is downloaded or extracted: the directory returned by Util.MapPath("")
        /// must already contain &lt;serviceProcessName&gt;.exe.
        /// </summary>
        public static int CommandLineInstall(string serviceName, string serviceProcessName, string installationId, Dictionary<string,string> dynamicConfiguration)
        {
            Guid installationGuid;
            if (Guid.TryParse(installationId, out installationGuid))
            {
                if (ServiceExists(serviceName))
                {
                    Console.Error.WriteLine(String.Format("Service [{0}] is already installed", serviceName));
                    return 3;
                }

                var installPath = ControlPanelIntegrationCommon.Util.MapPath("");

                Console.WriteLine("Generating configuration file...");
                // The encrypted configuration is written before the service is registered and
                // started, so it exists on first start.
                ServiceManager.GenerateDefaultConfig(installPath, installationGuid, dynamicConfiguration);
                Console.WriteLine("Configuration file generated successfully");

                Console.WriteLine(String.Format("Starting service installation for [{0}] service...", serviceName));
                InstallService(serviceName, serviceProcessName, installPath);
                Console.WriteLine("Service installation completed");

                Console.WriteLine("Service installed successfully");
                return 0;
            }
            Console.Error.WriteLine(String.Format("Invalid InstallationId: {0}", installationId));

            return 1;
        }

        /// <summary>
        /// Like the overload above but with no installation id to validate, so only exit codes 3
        /// and 0 are returned; GenerateDefaultConfig then leaves InstallationId unset in the
        /// configuration it writes.
        /// </summary>
        public static int CommandLineInstall(string serviceName, string serviceProcessName, Dictionary<string, string> dynamicConfiguration)
        {
            if (ServiceExists(serviceName))
            {
                Console.Error.WriteLine(String.Format("Service [{0}] is already installed", serviceName));
                return 3;
            }

            var installPath = ControlPanelIntegrationCommon.Util.MapPath("");
            Console.WriteLine("Generating configuration file...");
            // The configuration is written before InstallService registers and starts the service.
            ServiceManager.GenerateDefaultConfig(installPath, dynamicConfiguration);
            Console.WriteLine("Configuration file generated successfully");

            Console.WriteLine(String.Format("Starting service installation for [{0}] service...", serviceName));
            InstallService(serviceName, serviceProcessName, installPath);
            Console.WriteLine("Service installation completed");

            Console.WriteLine("Service installed successfully");
            return 0;
        }
    }
}
