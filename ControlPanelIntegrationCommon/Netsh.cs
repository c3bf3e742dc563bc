using System;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using ControlPanelIntegrationCommon;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon
{
  public class Netsh
  {
    public class Interface
    {
      public static class IP
      {
        public static void Add(string name, string ipAddress, string subnetMask)
        {
          var safeName = name?.Replace("\"", "");
          var result = Shell.Exec(@"C:\Windows\System32\netsh.exe", $@"interface ip add address ""{safeName}"" {ipAddress} {subnetMask}");

          if (!string.IsNullOrWhiteSpace(result))
          {
            Logging.Log.Error($"Unable to add IP Address.  Netsh output: [\r\n  {result.Replace("\r\n", "\r\n\t")}\r\n]");
            throw new NetshException($"Unable to add IP Address.  Netsh output: [\r\n  {result.Replace("\r\n", "\r\n\t")}\r\n]");
          }

          Logging.Log.Info("IP Address Added Successfully");
        }
      }
    }
    public class Http
    {
      public static class SslCert
      {
        public static void Add(IPEndPoint endPoint, X509Certificate2 certificate, Guid appid)
        {
          var result = Shell.Exec(@"C:\Windows\System32\netsh.exe", $@"http add sslcert ipport={endPoint} certhash={certificate.Thumbprint} appid={{{appid}}}");

          if (!result.Contains("SSL Certificate successfully added"))
          {
            Logging.Log.Fatal($"Unable to add SSL binding.  Netsh output: [\r\n  {result.Replace("\r\n", "\r\n\t")}\r\n]");
            throw new NetshException($"Unable to add SSL binding.  Netsh output: [\r\n  {result.Replace("\r\n", "\r\n\t")}\r\n]");
          }

          Logging.Log.Info("HTTPS Endpoint successfully Added");
        }
        /// <summary>
        /// Checks to see if a given HTTPS endpoint is registered with an application id and certificate
        /// </summary>
        /// <param name="endPoint">The IP Endpoint</param>
        /// <param name="certificate">The certificate we are looking for</param>
        /// <param name="appid">The appid</param>
        public static bool Exists(IPEndPoint endPoint, X509Certificate2 certificate, Guid appid)
        {
          var result = Shell.Exec(@"C:\Windows\System32\netsh.exe", $@"http show sslcert ipport={endPoint}");

          var thumbprintRegex = new Regex($@"^\s*Certificate Hash\s+:\s+{certificate.Thumbprint}\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
          var appidRegex = new Regex($@"^\s*Application ID\s+:\s+{{{appid}}}\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

          return thumbprintRegex.IsMatch(result) && appidRegex.IsMatch(result);
        }

        /// <summary>
        /// Deletes an SSL Cert on a given HTTPS endpoint
        /// </summary>
        /// <param name="endPoint"> the IP endpoint </param>
        /// <returns> true if the application was able to delete the cert, false otherwise </returns>
        public static bool Delete(IPEndPoint endPoint)
        {
          var result = Shell.Exec(@"C:\Windows\System32\netsh.exe", $@"http delete sslcert ipport={endPoint}");

          if(result.Contains("SSL Certificate successfully deleted")) {
            return true;
          }
          else {
            Logging.Log.Fatal($"Failed To Delete HTTPS Endpoint: {result}");
            return false;
          }
        }

        /// <summary>
        /// Check to see if an SSL Cert exists on a given HTTPS endpoint
        /// </summary>
        /// <param name="endPoint"> the IP Endpoint </param>
        /// <returns> true if an ssl cert exists on the endpoint, false otherwise </returns>
        public static bool Exists(IPEndPoint endPoint)
        {
          var result = Shell.Exec(@"C:\Windows\System32\netsh.exe", $@"http show sslcert ipport={endPoint}");

          //NOTE: thiw will return false of there is a problem with the command (i.e. don't have admin rights).  \
          //      This will return true if the command returns without errors
          return !result.Contains("The system cannot find the file specified.");
        }
      }
    }
  }
  [Serializable]
  public class NetshException : Exception
  {
    public NetshException()
    {
    }

    public NetshException(string message) : base(message)
    {
    }

    public NetshException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected NetshException(SerializationInfo info, StreamingContext context)
    : base(info, context)
    {
    }
  }
}
