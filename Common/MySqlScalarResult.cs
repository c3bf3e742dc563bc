using System;

namespace Common
{
    /// <summary>
    /// MySql query scalar result.
    /// </summary>
    public class MySqlScalarResult
    {
        /// <summary>
        /// Gets or sets the scalar query result.
        /// </summary>
        /// <value>The scalar query result.</value>
        public Object ScalarResult { get; set; }
    }
}
