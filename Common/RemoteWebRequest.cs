using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Represents a remote web request.
    /// </summary>
    public class RemoteWebRequest
    {
        /// <summary>
        /// Gets or sets the request method. Example: GET or POST.
        /// </summary>
        /// <value>The method.</value>
        public String Method { get; set; }

        /// <summary>
        /// Gets or sets the request headers. Example: Content Type="application/json" 
        /// </summary>
        /// <value>The headers.</value>
        public Dictionary<String, String> Headers { get; set; }

        /// <summary>
        /// Gets or sets the length of the content in the request.
        /// </summary>
        /// <value>The length of the content.</value>
        public Int64 ContentLength { get; set; }

        /// <summary>
        /// Gets or sets the request timeout in milliseconds. Default: 10,000 ms.
        /// </summary>
        /// <value>The timeout.</value>
        public Int32 Timeout { get; set; }

        /// <summary>
        /// Gets or sets the body contents.
        /// </summary>
        /// <value>The body.</value>
        public byte[] Body { get; set; }

        /// <summary>
        /// Gets or sets the URL to be requested.
        /// </summary>
        /// <value>The URL.</value>
        public String Url { get; set; }

        /// <summary>
        /// Gets or sets the type of the content that is being returned in the response.
        /// </summary>
        /// <value>The type of the content.</value>
        public String ContentType { get; set; }
    }
}
