/*
 * Keeps the configured authentication certificate thumbprint in step with a value published in a
 * DNS TXT record. A timer runs a check as soon as Start is called and then every ten minutes. When
 * the published value differs from the configured one, the shared configuration is updated in
 * place and written back encrypted. A failed check is logged, and the next tick tries again.
 */
using System;
using System.Linq;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public class AuthenticatedThumbprintWatcher : IDisposable
    {
        private Timer timer = null;

        public AuthenticatedThumbprintWatcher ()
        {
        }

        /// <summary>
        /// Calling Start twice throws; Dispose sets the timer back to null, so Start may be called
        /// again after it.
        /// </summary>
        public void Start()
        {
            if (timer != null)
            {
                throw new InvalidOperationException(String.Format("Unable to start {0}. The {0} has already been started."
                            , nameof(ControlPanelIntegrationCommon.AuthenticatedThumbprintWatcher)));
            }

            timer = new Timer(updateAuthenticatedThumbprint, null, TimeSpan.Zero, TimeSpan.FromMinutes(10));
        }

        private void updateAuthenticatedThumbprint(Object state)
        {
            try
            {
                // The lock is held across the read, the compare and the write, so code that takes
                // the same App lock does not interleave with an update.
                lock (App.AuthenticatedThumbprintLock)
                {
                    Logging.Log.Info("Running authenticated thumbprint check...");
                    var lookup = new DnsClient.LookupClient();
                    var result = lookup.Query("hosting-integration-certificate-thumbprint.provider.example", DnsClient.QueryType.TXT);
                    // Only the first TXT record and its first string are used; a missing record or
                    // empty text throws to the catch below and leaves the configuration unchanged.
                    var txtRecord = result.Answers.TxtRecords().FirstOrDefault();
                    if (txtRecord == null)
                    {
                        throw new Exception("No Authenticated Thumbprint TXT record could be found");
                    }

                    var certificateThumbprintFromMelsarex = txtRecord.Text.FirstOrDefault();
                    if (String.IsNullOrEmpty(certificateThumbprintFromMelsarex))
                    {
                        throw new Exception("No Authenticated Thumbprint TXT record text is null or empty");
                    }

                    var thumbprintFromConfig = App.Configuration.Authentication.CertificateThumbprint;
                    // Ordinal string comparison, so any difference, including letter case,
                    // triggers a rewrite of the configuration file.
                    if (certificateThumbprintFromMelsarex != thumbprintFromConfig)
                    {
                        App.Configuration.Authentication.CertificateThumbprint = certificateThumbprintFromMelsarex;
                        ConfigurationManager.WriteEncrypted(App.Configuration);
                        Logging.Log.Info("Authenticated thumbprint updated...");
                    }
                    else
                    {
                        Logging.Log.Info("Authenticated thumbprint has not changed. Skipping update of configuration...");
                    }

                    Logging.Log.Info("Authenticated thumbprint check completed...");
                }
            }
            catch (Exception ex)
            {
                Logging.Log.Error(String.Format("Error getting authenticated thumbprint: {0}", ex));
            }
        }

        /// <summary>
        /// Stops further ticks; a check that is already running may still finish.
        /// </summary>
        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
