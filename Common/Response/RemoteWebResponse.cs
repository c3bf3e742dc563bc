using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Common.Response
{
    /// <summary>
    /// Represents a remote web response.
    /// </summary>
    public class RemoteWebResponse
    {
        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        /// <value>The status code.</value>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the response body.
        /// </summary>
        /// <value>The response body.</value>
        public String ResponseBody { get; set; }

        /// <summary>
        /// Gets or sets the text encoding.
        /// </summary>
        /// <value>The text encoding.</value>
        public String Encoding { get; set; }

        /// <summary>
        /// Gets or sets the response headers.
        /// </summary>
        /// <value>The response headers.</value>
        public Dictionary<String, String> ResponseHeaders { get; set; }
    }
}
