using System.Data;

namespace Common
{
    /// <summary>
    /// MySql query result.
    /// </summary>
    public class MySqlQueryResult
    {
        /// <summary>
        /// Gets or sets the query result.
        /// </summary>
        /// <value>The query result.</value>
        public DataTable QueryResult { get; set; }
    }
}
