using System;

namespace Common
{
    /// <summary>
    /// SQL scalar result
    /// </summary>
    public class SqlServerScalarResult
    {
        /// <summary>
        /// Gets or sets the scalar result.
        /// </summary>
        /// <value>The scalar result.</value>
        public Object SqlScalarResult { get; set; }
    }
}
