using System;

namespace Common
{
    /// <summary>
    /// Represents an Http Error.
    /// </summary>
    public class RemoteHttpError
    {
        /// <summary>
        /// The status code.
        /// </summary>
        public Int64 StatusCode { get; set; }

        /// <summary>
        /// The prefix laguage file path.
        /// </summary>
        public String PrefixLanguageFilePath { get; set; }

        /// <summary>
        /// The path to use.
        /// </summary>
        public String Path { get; set; }

        /// <summary>
        /// The response mode.
        /// </summary>
        public int ResponseMode { get; set; }
    }
}
