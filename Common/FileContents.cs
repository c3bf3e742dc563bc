namespace Common
{
    /// <summary>
    /// Represents the contents of a file.
    /// </summary>
    public class FileContents
    {
        /// <summary>
        /// Gets or sets the contents of the file.
        /// </summary>
        /// <value>The contents of the file.</value>
        public byte[] Contents { get; set; }
    }
}
