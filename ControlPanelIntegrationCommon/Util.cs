/*
 * Holds shared static helpers: resolving paths next to the entry executable, naming temp files,
 * fire-and-forget SMTP mail, exception-swallowing calls and a cached list of MAC addresses. Each
 * helper stands alone apart from the one cached field.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Net;

namespace ControlPanelIntegrationCommon
{
  public static class Util
  {
    private static string[] macAddresses = null;

    public static string MapPath(string relativePath)
    {
      return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), relativePath);
    }

    public static string GetTempFile(string extension)
    {
      // This only builds a unique name and does not create the file; "exe" and ".exe" both give a
      // name like "<guid>.exe".
      return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.{extension.TrimStart('.')}");
    }

    public static void SendEmailAsync(string fromAddress, string toAddress, string subject, string body)
    {
      try
      {
        System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient("smtp.mailrelay.example", 587);

        smtpClient.Credentials = new System.Net.NetworkCredential(Common.Encryption.Decrypt("Tfl2ni9BC2oQE1R6OSdlmX=="), Common.Encryption.Decrypt("82tnh/SVGFELFqysAOcyQl/V5oTdJxpbEQsLj1IzHGU="));
        smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
        smtpClient.Timeout = 60000;
        smtpClient.EnableSsl = true;

        System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
        msg.From = new System.Net.Mail.MailAddress(fromAddress);
        msg.To.Add(toAddress);
        msg.Subject = subject;
        msg.IsBodyHtml = false;
        msg.Body = body;

        // The first continuation logs only when sending faults. When sending succeeds, that
        // continuation is cancelled, but the second continuation has default options and still
        // runs, so the message and client are disposed either way.
        smtpClient.SendMailAsync(msg).ContinueWith((Task task) =>
        {
          try
          {
            Logging.Log.Warn(string.Format("Unable to send email with subject: {0}", subject), task.Exception);
          }
          catch
          {
          }
        }, TaskContinuationOptions.OnlyOnFaulted).ContinueWith(_ =>
        {
          msg.Dispose();
          smtpClient.Dispose();
        });
      }
      catch (Exception ex)
      {
        // This catches only failures during setup, such as an invalid address; send failures are
        // handled by the continuation.
        Logging.Log.Warn(ex, string.Format("Unable to send email with subject: {0}", subject));
      }
    }

    /// <summary>
    /// Returns default(T) on any exception; for example, Try(() =&gt; int.Parse("x")) returns 0.
    /// </summary>
    public static T Try<T>(Func<T> func)
    {
      try
      {
        return func();
      }
      catch
      {
        return default(T);
      }
    }

    public static string[] GetMacAddresses()
    {
      // The list is built on the first call and never refreshed, so adapters that come up later
      // are not included.
      if (macAddresses == null)
      {
        macAddresses = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up).Select(nic => nic.GetPhysicalAddress().ToString().ToLower()).ToArray();
      }

      return macAddresses;
    }
  }
}
