/*
 * Starts and stops a hosted integration service. The constructor loads the configuration into a
 * static property, each Start method launches one background watcher, and StartWebserver binds a
 * TLS certificate to the configured port before it starts an OWIN server. The constructor must run
 * before StartWebserver or Dispose, because both read the static Configuration. Certificate choice
 * falls back from a configured thumbprint, or a subject-name search, to a newly generated
 * self-signed certificate, whose thumbprint is then written back to the encrypted configuration.
 * Named mutexes keep processes that share the mutex name from editing the port's certificate
 * binding at the same time, and Dispose undoes setup in order: server, binding, then watchers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Configuration;
using ControlPanelIntegrationCommon.Webserver;
using Microsoft.Owin.Hosting;
using Owin;
using Pluralsight.Crypto;

namespace ControlPanelIntegrationCommon
{
    /// <summary>
    /// Watchers are held per instance, but Configuration, StatisticWatcher and SiteBandwidthWatcher
    /// are static, so constructing a second App replaces the values the first one set.
    /// </summary>
    public class App: IDisposable
    {
        /// <summary>
        /// Passed with every add and exact lookup of the certificate binding, so addHttpsEndpoint
        /// can tell this application's binding from a different one on the same endpoint.
        /// </summary>
        public static readonly Guid OwinAppId = Guid.Parse("214124cd-d05b-4309-9af9-9caa44b2b74a");
        /// <summary>
        /// Shared lock objects for other classes to synchronize on; AuthenticatedThumbprintWatcher
        /// takes AuthenticatedThumbprintLock around each check-and-write of the configuration.
        /// </summary>
        public static readonly Object ServiceLock = new Object();
        public static readonly Object AuthenticatedIpLock = new Object();
        public static readonly Object AuthenticatedThumbprintLock = new Object();
        public static readonly Object BackupReinstallLock = new Object();

        /// <summary>
        /// Assigned by the constructor and then changed in place by generateSelfSignedCertificate
        /// and AuthenticatedThumbprintWatcher, which persist it through
        /// ConfigurationManager.WriteEncrypted.
        /// </summary>
        public static ApplicationConfiguration Configuration { get; private set; }

        /// <summary>
        /// Handle returned by WebApp.Start; disposing it stops the server. It stays null until
        /// StartWebserver reaches the server start.
        /// </summary>
        private IDisposable webApp = null;
        /// <summary>
        /// Each watcher field stays null unless its Start method gets that far, and Dispose uses
        /// null-conditional calls so unstarted watchers are skipped.
        /// </summary>
        private ServiceWatcher serviceWatcher = null;
        private BackupWatcher backupWatcher = null;
        private AuthenticatedIpWatcher authenticatedIpWatcher = null;
        private AuthenticatedThumbprintWatcher authenticatedThumbprintWatcher = null;
        private CleanupManager cleanupManager = null;
        private DBLogCleanup logCleanup = null;

        /// <summary>
        /// Static so other code can reach the running watcher; it is null before
        /// StartStatisticWatcher and again after Dispose.
        /// </summary>
        public static StatisticWatcher StatisticWatcher { get; private set; }

        public static SiteBandwidthWatcher SiteBandwidthWatcher { get; private set; }

        /// <summary>
        /// Picks the configuration source in priority order: a plain JSON file wins and is
        /// encrypted, with the configuration returned by Encrypt used from then on; otherwise the
        /// encrypted file is read; otherwise the service cannot run.
        /// </summary>
        public App()
        {
            Logging.Log.Info("Loading Configuration...");

            String plainConfigPath = ConfigurationManager.GetJsonConfigurationPath();
            String encryptedConfigPath = ConfigurationManager.GetEncryptedConfigurationPath();
            
            if (File.Exists(plainConfigPath))
            {
                Logging.Log.Warn("Unencrypted configuration file found.  Encrypting...");
                
                Configuration = ConfigurationManager.Encrypt(plainConfigPath, encryptedConfigPath);

                Logging.Log.Warn("Configuration file encrypted");
            }
            else
                if (File.Exists(encryptedConfigPath))
                {
                    Logging.Log.Info("Configuration file found.  Reading...");

                    Configuration = ConfigurationManager.ReadFromPath(encryptedConfigPath);

                    Logging.Log.Info("Configuration file successfully read");
                }
                else
                {
                    // With no configuration at all, the failure is logged, an alert email is sent
                    // without awaiting its task, and the exception stops construction so no
                    // watcher or server can start.
                    Logging.Log.Fatal(string.Format("Missing Configuration File On [{0}]", Environment.MachineName));
                    Util.SendEmailAsync(string.Format("{0}@alerts.provider.example", Process.GetCurrentProcess().ProcessName), "support-team@provider.example", string.Format("Missing Configuration File On [{0}]", Environment.MachineName), string.Format("Missing Configuration File On [{0}]", Environment.MachineName));
                    throw new MissingConfigurationFileException(encryptedConfigPath);
                }

            Logging.Log.Info("Configuration Loaded");

            // Copies each dynamic key/value into AppSettings so code that reads settings through
            // System.Configuration sees them; a key already present is overwritten by the indexer.
            if (Configuration.DynamicConfiguration != null)
            {
                Logging.Log.Info("Injecting dynamic configuration into System.Configuration.ConfigruationManager.AppSettings...");

                foreach (var item in Configuration.DynamicConfiguration)
                    System.Configuration.ConfigurationManager.AppSettings[item.Key] = item.Value;

                Logging.Log.Info("Injecting dynamic configuration into System.Configuration.ConfigruationManager.AppSettings completed");
            }
        }

        /// <summary>
        /// Unlike the guarded Start methods below, this one, StartCleanupManager and
        /// StartDBLogCleanup let exceptions from the constructor or Start reach the caller.
        /// </summary>
        public void StartServiceWatcher(String serviceName)
        {
            Logging.Log.Info(String.Format("ServiceWatcher for service {0} Starting...", serviceName));

            this.serviceWatcher = new ServiceWatcher(serviceName);
            this.serviceWatcher.Start();

            Logging.Log.Info("ServiceWatcher Started");
        }

        public void StartCleanupManager()
        {
            Logging.Log.Info("Starting cleanup manager...");

            cleanupManager = new CleanupManager();
            cleanupManager.Start();
        }

        public void StartDBLogCleanup()
        {
            Logging.Log.Info("Starting DB Log Cleanup...");

            logCleanup = new DBLogCleanup();
            logCleanup.Start();
        }

        /// <summary>
        /// A failure is logged and swallowed, so the service keeps running without this watcher and
        /// its field stays null; the other try/catch Start methods follow the same pattern.
        /// </summary>
        public void StartBackupWatcher()
        {
            Logging.Log.Info("Starting BackupWatcher...");
            try
            {
                this.backupWatcher = new BackupWatcher();
                this.backupWatcher.Start();
                Logging.Log.Info("BackupWatcher Started");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Unable to start BackupWatcher");
            }
        }

        public void StartAuthenticatedIpWatcher(String serviceDisplayName)
        {
            var watcherName = nameof(ControlPanelIntegrationCommon.AuthenticatedIpWatcher);
            Logging.Log.Info(String.Format("Starting {0}", watcherName));
            try
            {
                this.authenticatedIpWatcher = new AuthenticatedIpWatcher(serviceDisplayName);
                this.authenticatedIpWatcher.Start();
                Logging.Log.Info(String.Format("{0} started", watcherName));
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, String.Format("Unable to start {0}", watcherName));
            }
        }

        public void StartAuthenticatedThumbprintWatcher()
        {
            var watcherName = nameof(ControlPanelIntegrationCommon.AuthenticatedThumbprintWatcher);
            Logging.Log.Info(String.Format("Starting {0}", watcherName));
            try
            {
                this.authenticatedThumbprintWatcher = new AuthenticatedThumbprintWatcher();
                this.authenticatedThumbprintWatcher.Start();
                Logging.Log.Info(String.Format("{0} started", nameof(authenticatedThumbprintWatcher)));
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, String.Format("Unable to start {0}", watcherName));
            }
        }

        public void StartStatisticWatcher()
        {
            Logging.Log.Info("Starting Statistic Watcher...");
            try
            {
                // The static property is set before Start, so if Start throws it still holds a
                // watcher that never started, and Dispose will dispose it.
                StatisticWatcher = new StatisticWatcher();
                StatisticWatcher.Start();
                Logging.Log.Info("Statistic Watcher Started");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Unable to start Statistic Watcher");
            }
        }

        public void StartSiteBandwidthWatcher()
        {
            Logging.Log.Info("Starting Site Bandwidth Watcher...");
            try
            {
                SiteBandwidthWatcher = new SiteBandwidthWatcher();
                SiteBandwidthWatcher.Start();
                Logging.Log.Info("Site Bandwidth Watcher Started");
            }
            catch (Exception ex)
            {
                Logging.Log.Error(ex, "Unable to start Site Bandwidth Watcher");
            }
        }

        public void StartWebserver<TStartup>(string relativeUrl, string serviceDisplayName)
        {
            var ipEndPoint = new IPEndPoint(IPAddress.Any, Configuration.Https.Port);

            Logging.Log.Info(String.Format("Using Endpoint: {0}", ipEndPoint));

            Logging.Log.Info("Running Initialization Checks...");

            // An exception from ServiceInit.Initialize is not caught here and ends the method
            // before the binding or the server is touched.
            ServiceInit.Initialize(serviceDisplayName, Configuration.Authentication.AllowedClientIPs.ToArray<string>(), Configuration.DynamicConfiguration);

            Boolean obtainedOwnership = false;
            Boolean mutexIsNewlyCreated;
            // The mutex is requested with initial ownership. If this call created it, this thread
            // already owns it and goes straight to the binding work; if not, another holder exists
            // and the thread must wait. The using block closes the handle after either branch.
            using (var mutex = new Mutex(true, "AddHttpsEndpoint", out mutexIsNewlyCreated))
            if (mutexIsNewlyCreated)
            {
                try
                {
                    Logging.Log.Info("Checking configuration for https certificate thumbprint...");

                    X509Certificate2 sslCertificate;
                    // With no configured thumbprint, the lookup is by subject name equal to the
                    // installation id, the CN that generateSelfSignedCertificate gives to the
                    // certificates it creates.
                    if (Configuration.Https.CertificateThumbprint == null)
                    {
                        Logging.Log.Info("An https certificate thumbprint was not found in configuration");
                        Logging.Log.Info(String.Format("Searching for certificate with appId [{0}] in LocalMachine->Personal certificates...", Configuration.InstallationId.ToString()));

                        sslCertificate = getCertificate(X509FindType.FindBySubjectName, Configuration.InstallationId.ToString());
                    }
                    else
                    {
                        Logging.Log.Info("An https certificate thumbprint was found in configuration");
                        Logging.Log.Info("Searching for certificate in LocalMachine->Personal certificates...");
                        sslCertificate = getCertificate(X509FindType.FindByThumbprint, Configuration.Https.CertificateThumbprint);
                    }

                    Logging.Log.Debug("Mutex is new. Adding HTTPS Endpoint...");
                    addHttpsEndpoint(ipEndPoint, sslCertificate);
                    Logging.Log.Info("Adding HTTPS Endpoint Succeeded");
                }
                catch(Exception ex)
                {
                    Logging.Log.Error(ex, "Error Setting Up HTTPS Endpoint and SSL Certificate...");
                }
                finally
                {
                    Logging.Log.Info("Releasing mutex...");
                    // Released in finally so that a failed binding still lets waiting processes go
                    // ahead.
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Logging.Log.Debug("Mutex is not new. Waiting 10s for ownership of mutex...");

                // On timeout the binding is left as it is and the server still starts below, using
                // whatever binding already exists.
                obtainedOwnership = mutex.WaitOne(300000); //wait up to 300s for the mutex
                if (obtainedOwnership)
                {
                    try
                    {
                        Logging.Log.Info("Checking configuration for https certificate thumbprint...");

                        X509Certificate2 sslCertificate;
                        // Same certificate selection and binding as the created-new branch, run
                        // once ownership has been obtained.
                        if (Configuration.Https.CertificateThumbprint == null)
                        {
                            Logging.Log.Info("An https certificate thumbprint was not found in configuration");
                            Logging.Log.Info(String.Format("Searching for certificate with appId [{0}] in LocalMachine->Personal certificates...", Configuration.InstallationId.ToString()));

                            sslCertificate = getCertificate(X509FindType.FindBySubjectName, Configuration.InstallationId.ToString());
                        }
                        else
                        {
                            Logging.Log.Info("An https certificate thumbprint was found in configuration");
                            Logging.Log.Info("Searching for certificate in LocalMachine->Personal certificates...");
                            sslCertificate = getCertificate(X509FindType.FindByThumbprint, Configuration.Https.CertificateThumbprint);
                        }

                        Logging.Log.Debug("Obtained ownership of mutex. Adding HTTPS Endpoint...");
                        addHttpsEndpoint(ipEndPoint, sslCertificate);
                        Logging.Log.Info("Adding HTTPS Endpoint Succeeded");
                    }
                    catch(Exception ex)
                    {
                        Logging.Log.Error(ex, "Error Setting Up HTTPS Endpoint and SSL Certificate...");
                    }
                    finally
                    {
                        Logging.Log.Info("Releasing mutex...");
                        mutex.ReleaseMutex();
                    }
                }
                else
                {
                    Logging.Log.Info("Could not get ownership of mutex...");
                }
            }

            Logging.Log.Info(String.Format("Starting Owin Webserver with URL \"https://*:{0}/{1}\"...", Configuration.Https.Port, relativeUrl));

            webApp = WebApp.Start<TStartup>(String.Format("https://*:{0}/{1}", Configuration.Https.Port, relativeUrl));

            Logging.Log.Info("Owin Webserver Started.  Press 'Enter' to Stop Webserver...");
        }

        /// <summary>
        /// Searches LocalMachine\My and returns the first match; because validOnly is false,
        /// expired or untrusted certificates also match. With no match it generates, stores and
        /// records a self-signed certificate, so a certificate is returned unless opening the store
        /// or generation throws.
        /// </summary>
        private static X509Certificate2 getCertificate(X509FindType findType, Object findValue)
        {
            X509Certificate2 certificate;

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                // OpenExistingOnly makes Open throw rather than create the store if it does not
                // exist.
                store.Open(OpenFlags.OpenExistingOnly);

                var certCollection = store.Certificates.Find(findType, findValue, false);

                if (certCollection.Count == 0)
                {
                    Logging.Log.Warn(String.Format("Https->{0} not found in local-machine, personal certificate store: {1}", findType.ToString(), Configuration.Https.CertificateThumbprint));

                    certificate = generateSelfSignedCertificate();
                }
                else
                {
                    // When several certificates match, only the first in the collection is used.
                    certificate = certCollection[0];

                    Logging.Log.Info(String.Format("Certificate Found: [Subject: {0}]  [Thumbprint: {1}]", certificate.Subject, certificate.Thumbprint));
                }
            }
            finally
            {
                store.Close();
            }

            return certificate;
        }

        /// <summary>
        /// Leaves an exact binding, one with the same endpoint, certificate and OwinAppId,
        /// untouched. Otherwise it removes any binding already on the endpoint, such as one holding
        /// a different certificate, before adding the new one.
        /// </summary>
        private static void addHttpsEndpoint(IPEndPoint endPoint, X509Certificate2 cert)
        {
            Logging.Log.Info(String.Format("Checking for HTTPS Endpoint {0}...", endPoint.Address.ToString()));

            if (!Netsh.Http.SslCert.Exists(endPoint, cert, App.OwinAppId))
            {
                Logging.Log.Info("HTTPS Endpoint does not Exist");
                Logging.Log.Info("Checking for Conflicting HTTPS Endpoint...");

                if (Netsh.Http.SslCert.Exists(endPoint))
                {
                    Logging.Log.Warn("Conflicting HTTPS Endpoint Exists");
                    Logging.Log.Info("Deleting Conflicting HTTPS Endpoint...");

                    // A failed delete is only logged, and the add below is still attempted.
                    if (Netsh.Http.SslCert.Delete(endPoint))
                         Logging.Log.Info("Deleting Conflicting HTTPS Endpoint Succeeded");
                    else Logging.Log.Error("Deleting Conflicting HTTPS Endpoint Failed");
                }
                else Logging.Log.Info("Conflicting HTTPS Endpoint does not Exist");

                Logging.Log.Info("Adding HTTPS Endpoint...");

                // An exception thrown here reaches the catch block in StartWebserver, which logs
                // it.
                Netsh.Http.SslCert.Add(endPoint, cert, App.OwinAppId);
            }
            else Logging.Log.Info("HTTPS Endpoint Already Exists");
        }

        /// <summary>
        /// Creates a 2048-bit self-signed certificate with the installation id as its CN, adds it
        /// to LocalMachine\My and saves its thumbprint to the encrypted configuration, so later
        /// starts find it by thumbprint instead of generating another.
        /// </summary>
        private static X509Certificate2 generateSelfSignedCertificate()
        {
            Logging.Log.Info("Generating new self-signed certificate for https server...");

            X509Certificate2 certificate;

            using (var context = new CryptContext())
            {
                context.Open();

                // Validity starts a day before today so the certificate is already valid at
                // creation whatever the hour, and it ends 36 years later.
                certificate = context.CreateSelfSignedCertificate(
                    new SelfSignedCertProperties
                    {
                        IsPrivateKeyExportable = true,
                        KeyBitLength = 2048,
                        Name = new X500DistinguishedName(String.Format("cn={0}", Configuration.InstallationId)),
                        ValidFrom = DateTime.Today.AddDays(-1),
                        ValidTo = DateTime.Today.AddYears(36)
                    }
                );

                // Round-trips through a PFX export with a throwaway password so the private key is
                // re-imported into the machine key set and persisted. This lets the key outlive
                // the CryptContext and be used by the machine-level HTTPS binding.
                certificate = new X509Certificate2(certificate.Export(X509ContentType.Pfx, "temp"), "temp",
                                                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }

            Logging.Log.Info(String.Format("Self-signed certificate generated with thumbprint: {0}", certificate.Thumbprint));
            Logging.Log.Info("Adding self-signed certificate into LocalMachine->Personal certificate store...");

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                // ReadWrite is required to add the certificate; OpenExistingOnly again refuses to
                // create a missing store.
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }

            Logging.Log.Info("Self-signed certificate added to LocalMachine->Personal certificate store");


            Logging.Log.Info("Updating configuration file with certificate thumbprint...");
            
            // Once the thumbprint is saved, later calls to StartWebserver take the
            // FindByThumbprint path.
            Configuration.Https.CertificateThumbprint = certificate.Thumbprint;
            ConfigurationManager.WriteEncrypted(Configuration);

            Logging.Log.Info("Configuration file updated");

            return certificate;
        }

        /// <summary>
        /// Terminating exceptions are logged as Fatal, followed by a line saying the process is
        /// ending; non-terminating ones are logged as Error.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.IsTerminating)
            {
                Logging.Log.Fatal(String.Format("Unhandled Exception from '{0}': {1}"
                                        , sender
                                        , e.ExceptionObject));

                Logging.Log.Fatal("Process is terminating due to unhandled exception");
            }
            else 
                Logging.Log.Error(String.Format("Unhandled Exception from '{0}': {1}"
                                        , sender
                                        , e.ExceptionObject));
        }

        /// <summary>
        /// Runs once before App is first used, so the handler is in place even for exceptions
        /// thrown while the instance constructor loads the configuration.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Tears down in a fixed order. It writes the configuration if the encrypted file is
        /// missing, stops the web server so nothing is still using the binding, removes the binding
        /// under its own mutex, then disposes every watcher. Each member is nulled after disposal,
        /// so a second call skips what was already released.
        /// </summary>
        public void Dispose()
        {
            String configPath = ConfigurationManager.GetOrCreateConfigDirectory(ConfigurationManager.ENCRYPTED_CONFIGURATION_FILENAME);

            if (!System.IO.File.Exists(configPath))
            {
                ConfigurationManager.WriteEncrypted(Configuration);
            }

            var ipEndPoint = new IPEndPoint(IPAddress.Any, Configuration.Https.Port);

            Logging.Log.Info("Webserver Stopping...");
            this.webApp?.Dispose();
            this.webApp = null;
            Logging.Log.Info("Webserver Stopped");

            Boolean obtainedOwnership = false;
            Boolean mutexIsNewlyCreated;
            // Uses a different mutex name from StartWebserver and waits only 10 seconds; on
            // timeout the binding is left in place.
            using (var mutex = new Mutex(true, "DeleteHttpsEndpoint", out mutexIsNewlyCreated))
            if (mutexIsNewlyCreated)
            {
                try
                {
                    Logging.Log.Debug("Mutex is new. Deleting HTTPS Endpoint...");
                    // removeHttpsEndpoint deletes any binding on this endpoint without checking
                    // that it carries this application's certificate or OwinAppId.
                    removeHttpsEndpoint(ipEndPoint);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Logging.Log.Debug("Mutex is not new. Waiting 10s for ownership of mutex...");

                obtainedOwnership = mutex.WaitOne(10000); //wait up to 10s for the mutex
                if (obtainedOwnership)
                {
                    try
                    {
                        Logging.Log.Debug("Obtained ownership of mutex. Deleting HTTPS Endpoint...");
                        removeHttpsEndpoint(ipEndPoint);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
                else
                {
                    Logging.Log.Debug("Could not get ownership of mutex...");
                }
            }

            Logging.Log.Info("ServiceWatcher Stopping...");
            this.serviceWatcher?.Dispose();
            this.serviceWatcher = null;
            Logging.Log.Info("ServiceWatcher Stopped");

            Logging.Log.Info("BackupWatcher Stopping...");
            this.backupWatcher?.Dispose();
            this.backupWatcher = null;
            Logging.Log.Info("BackupWatcher Stopped");

            this.authenticatedIpWatcher?.Dispose();
            this.authenticatedIpWatcher = null;

            this.authenticatedThumbprintWatcher?.Dispose();
            this.authenticatedThumbprintWatcher = null;

            Logging.Log.Info("CleanupManager Stopping...");
            this.cleanupManager?.Dispose();
            this.cleanupManager = null;
            Logging.Log.Info("CleanupManager Stopped");

            Logging.Log.Info("DB Log Cleanup Stopping...");
            this.logCleanup?.Dispose();
            this.logCleanup = null;
            Logging.Log.Info("DB Log Cleanup Stopped");

            Logging.Log.Info("StatisticWatcher Stopping...");
            // The static watchers are cleared as well, so code that reads App.StatisticWatcher or
            // App.SiteBandwidthWatcher afterwards sees null.
            StatisticWatcher?.Dispose();
            StatisticWatcher = null;

            SiteBandwidthWatcher?.Dispose();
            SiteBandwidthWatcher = null;
        }

        /// <summary>
        /// Deletes only when a binding exists; a failed delete is logged as a warning and shutdown
        /// continues.
        /// </summary>
        private static void removeHttpsEndpoint(IPEndPoint endPoint)
        {
            if (Netsh.Http.SslCert.Exists(endPoint))
            {
                Logging.Log.Info("Deleting HTTPS Endpoint...");

                if(Netsh.Http.SslCert.Delete(endPoint))
                     Logging.Log.Info("Deleting HTTPS Endpoint Succeeded");
                else Logging.Log.Warn("Deleting HTTPS Endpoint Failed");
            }
            else
            {
                Logging.Log.Info("HTTPS Endpoint does not exist. Skipping deletion...");
            }
        }
    }
}
