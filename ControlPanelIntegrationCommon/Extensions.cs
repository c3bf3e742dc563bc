/*
 * Helper extensions: OWIN response writers that send Result envelopes as UTF-8 JSON, string
 * URL-decoding and Base64 encoding, hex and byte-array conversion, and a ServerManager cleanup
 * that forces a garbage collection on a background thread. Both generic WriteResponseAsync
 * overloads pass their data to the non-generic one, casting it to Result.
 */
using ControlPanelIntegrationCommon.Webserver;
using Microsoft.Owin;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ControlPanelIntegrationCommon
{
    public static class Extensions
    {
        /// <summary>
        /// Sets the status and reason phrase; with a null body nothing is written and the content
        /// type is left unchanged.
        /// </summary>
        public static async Task WriteResponseAsync(this IOwinResponse response, int statusCode, string reasonPhrase, Result body = null)
        {
            response.StatusCode = statusCode;
            response.ReasonPhrase = reasonPhrase;

            if (body != null)
            {
                response.ContentType = "application/json";

                string bodyJson = JsonConvert.SerializeObject(body);

                // Convert to byte array and assign to output buffer
                using (var sw = new StreamWriter(response.Body, new UTF8Encoding(false)))
                {
                    try
                    {
                        await sw.WriteAsync(bodyJson);
                        await sw.FlushAsync();
                    }
                    catch (Exception ex)
                    {
                        // A client that disconnected mid-write is logged only as a warning. The
                        // match is on the exception text, so every other error is rethrown.
                        if (ex.ToString().Contains("An operation was attempted on a nonexistent network connection"))
                        {
                            Logging.Log.Warn(ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        public static Task WriteResponseAsync<T>(this IOwinResponse response, int statusCode, string reasonPhrase, Result<T> body)
        {
            return WriteResponseAsync(response, statusCode, reasonPhrase, (Result)body);
        }

        public static Task WriteResponseAsync<T>(this IOwinResponse response, int statusCode, string reasonPhrase, T data)
        {
            // Wraps raw data in the envelope; for example, passing 5 sends the JSON of new
            // Result<int>(5).
            return WriteResponseAsync(response, statusCode, reasonPhrase, (Result)new Result<T>(data));
        }

        public static string ToUrlDecodedString(this string str)
        {
            // Decodes twice, so doubly encoded input is fully decoded: "%2520" becomes "%20" after
            // the first pass and a space after the second.
            return HttpUtility.UrlDecode(HttpUtility.UrlDecode(str));
        }

        /// <summary>
        /// Takes string and base64encodes it, uses UTF8
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding">a specific text encoding you would like to use</param>
        /// <returns></returns>
        public static string ToBase64EncodedString(this string str, Encoding encoding = null)
        {
            // A null encoding falls back to UTF-8; a null str throws from GetBytes.
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            byte[] bytes = encoding.GetBytes(str);

            return System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Converts each two-character pair as base 16; for example, "0AFF" gives {0x0A, 0xFF}.
        /// Odd-length input throws here, and non-hex characters throw from Convert.ToByte.
        /// </summary>
        public static byte[] HexStringToByteArray(this string hex)
        {
            int hexLen = hex.Length;

            if (hex.Length % 2 == 1)
                throw new Exception("StringToByteArray: FormatException - hex string contains an odd number of characters");

            byte[] ret = new byte[hexLen / 2];

            for (int i = 0; i < hexLen; i = i + 2)
                ret[i / 2] = System.Convert.ToByte(hex.Substring(i, 2), 16);

            return ret;
        }

        public static string ByteArrayToHexString(this byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            // BitConverter gives "0A-FF"; removing the dashes yields uppercase "0AFF", which
            // HexStringToByteArray accepts back.
            return hex.Replace("-", "");
        }

        public static void CleanupServerManager(this ServerManager serverManager)
        {
            // Waits one second, then collects the generation the manager was in. It does not
            // dispose the manager, and nulling the captured variable drops only this closure's
            // reference.
            new Thread(() =>
            {
                // Give Server Manager a few seconds before bothering. GC until after they should be complete.
                Thread.Sleep(1000);

                var generation = GC.GetGeneration(serverManager);
                serverManager = null;

                GC.Collect(generation);
            }).Start();
        }
    }
}
