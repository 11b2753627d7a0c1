// Stand-in for SQL Server's in-process context connection ("context connection=true"), which exists
// only inside SQL Server. It runs no SQL: whoever does SQL Server's part (the example, a test) sets
// Handler, which gets each command's text and parameter values by name and returns what SQL Server
// would (a scalar, DBNull.Value for SQL NULL, null for no row, the row count for ExecuteNonQuery),
// and CurrentDatabase, which Database returns.
using System.Collections.Generic;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        public static Func<string, IReadOnlyDictionary<string, object>, object> Handler;
        public static string CurrentDatabase;

        public SqlConnection(string connectionString)
        {
        }

        public string Database => CurrentDatabase;

        public void Open()
        {
            if (Handler == null)
                throw new InvalidOperationException("The context connection is available only inside SQL Server.");
        }

        public void Dispose()
        {
        }
    }

    public class SqlCommand : IDisposable
    {
        public SqlConnection Connection { get; set; }
        public string CommandText { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public object ExecuteScalar() => SqlConnection.Handler(CommandText, Parameters);

        public int ExecuteNonQuery() => (int)ExecuteScalar();

        public void Dispose()
        {
        }
    }

    public class SqlParameterCollection : Dictionary<string, object>
    {
        public void AddWithValue(string parameterName, object value) => Add(parameterName, value);
    }
}
