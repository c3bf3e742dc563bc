using System.Data;

namespace Common
{
    /// <summary>
    /// SQL Service Query Result.
    /// </summary>
    public class SqlServerQueryResult
    {
        /// <summary>
        /// Gets or sets the query result.
        /// </summary>
        /// <value>The query result.</value>
        public DataTable SqlServerResult { get; set; }
    }
}
